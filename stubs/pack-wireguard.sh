#!/bin/bash
# Packs the WireGuard stand-ins (stubs/wireguard) into the package the stand-in server serves as
# wireguard.msi.
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$stubs/content/wireguard"
tar -czf "$stubs/content/wireguard/wireguard.msi" -C "$stubs/wireguard" wireguard.exe wg.exe
