#!/usr/bin/env bash
# Starts the Medusa cloud stand-in on a loopback port, unless one already answers there, and the
# example host against it, ready for typed commands. The cloud stand-in stays running after the
# host quits, so a later start finds the registration it keeps in memory.
# Usage: example/start.sh [PORT] [APP_INSTANCE_FOLDER]
set -e
cd "$(dirname "$0")/.."
port=${1:-5080}
folder=${2:-example/AppInstance}
url=http://127.0.0.1:$port/
export MONO_IOMAP=all
dotnet build -nologo -v q example/ExampleHost.csproj >&2
dotnet build -nologo -v q stubs/CloudServer/CloudServer.csproj >&2
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    nohup mono stubs/CloudServer/bin/Debug/net48/CloudServer.exe "$url" > cloud.log 2>&1 &
    echo "cloud stand-in started on $url (pid $!, log cloud.log; stop it with: kill $!)" >&2
    sleep 1
fi
exec mono example/bin/Debug/net48/ExampleHost.exe "$url" "$folder"
