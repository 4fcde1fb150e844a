#!/usr/bin/env bash
# Starts DeskHub PC Setup on Linux under Mono with the stand-ins of stubs/ (see README.md).
# Arguments pass on to the program, e.g. `bash start.sh --silent-report --force`.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=8765
state="$HOME/.stand-ins"
mkdir -p "$state"
[ -s "$state/enroll-code" ] || shuf -i 100000-999999 -n 1 > "$state/enroll-code"
code=$(cat "$state/enroll-code")

dotnet build "$here/DeskHub-PC-Setup.csproj" -nologo -v q
dotnet build "$here/stubs/ConsoleServer/ConsoleServer.csproj" -nologo -v q

rustdesk="$HOME/.local/share/Programs/RustDesk"
mkdir -p "$rustdesk"
cp "$here/stubs/rustdesk" "$rustdesk/rustdesk.exe"

mono "$here/stubs/ConsoleServer/bin/Debug/net48/ConsoleServer.exe" "$port" "$code" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $server; sleep 0.2; done

export PATH="$here/stubs:$PATH" MONO_IOMAP=all
# RustDesk's C:\Windows\ServiceProfiles path keeps its drive letter under Mono: let it land in $HOME.
cd "$HOME"
run=(mono "$here/bin/Debug/net48/DeskHub-PC-Setup.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then
    run=(xvfb-run -a "${run[@]}")
fi
"${run[@]}"
