/*
 * Runs LauncherUpdater with the command-line arguments and returns its exit code.
 */
using MimeBex.Updater;

return LauncherUpdater.Run(args);
