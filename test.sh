#!/usr/bin/env bash
# The one command: installs what is missing, starts the printer stand-in, builds and tests all.
set -e
cd "$(dirname "$0")"
pkgs="mono-complete libgdiplus cups printer-driver-cups-pdf poppler-utils fonts-liberation"
missing=""
for p in $pkgs; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi
./stubs/printer/start.sh
set +e
dotnet test Enterprise.sln
