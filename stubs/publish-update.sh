#!/bin/bash
# Serves a newer launcher build for the self-update job: publishes MimeBex.UI with the version
# given (1.0.1 by default), zips it into the content and sets launcher.json's version and url to it.
set -e
version="${1:-1.0.1}"
stubs="$(cd "$(dirname "$0")" && pwd)"
out="$(mktemp -d)"
dotnet publish "$stubs/../src/MimeBex.UI/MimeBex.UI.csproj" -c Release -p:Version="$version" -o "$out" -v q
mkdir -p "$stubs/content/launcher"
rm -f "$stubs/content/launcher/MimeBex-$version.zip"
(cd "$out" && zip -qr "$stubs/content/launcher/MimeBex-$version.zip" .)
rm -rf "$out"
sed -i -E "s|\"version\": \"[^\"]*\"|\"version\": \"$version\"|; s|MimeBex-[^\"]*\.zip|MimeBex-$version.zip|" "$stubs/content/launcher.json"
echo "launcher $version served"
