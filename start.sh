#!/usr/bin/env bash
# Starts PhoneStage on Linux with the stand-ins of stubs/ (see README.md): on the X display named
# by DISPLAY, else under Xvfb. The ScreenStream phone stand-in serves 127.0.0.1:8080 while the
# program runs; explorer.exe's stand-in is on PATH; Chrome's wrapper goes where the program looks
# for Chrome when Debian's chromium is installed.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/src/bin/Debug/net48"
[ -f "$out/PhoneStage.exe" ] || dotnet build "$here/src/PhoneStage.csproj"
chrome="${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application/chrome.exe"
if [ -x /usr/lib/chromium/chromium ] && [ ! -e "$chrome" ]; then
    mkdir -p "$(dirname "$chrome")" && cp "$out/stand-ins/chrome.exe" "$chrome"
fi
mono "$out/stand-ins/screenstream-phone.exe" 8080 &
phone=$!
trap 'kill $phone' EXIT
export PATH="$out/stand-ins:$PATH"
if [ -n "$DISPLAY" ]; then mono "$out/PhoneStage.exe"
else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$out/PhoneStage.exe"; fi
