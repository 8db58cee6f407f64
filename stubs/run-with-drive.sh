#!/bin/sh
# Starts the drive stand-in (stubs/DriveStandIn, no real drive) for DRIVER on a pseudo-terminal,
# runs the program of PROJECT on its port, then stops the stand-in.
# Usage : stubs/run-with-drive.sh DRIVER PROJECT.csproj
set -e
driver=$1
project=$2
here=$(cd "$(dirname "$0")" && pwd)
port=/tmp/micom-$driver-$$
dotnet build "$here/DriveStandIn/DriveStandIn.csproj" -nologo -v q > /dev/null
dotnet build "$project" -nologo -v q > /dev/null
dotnet "$here/DriveStandIn/bin/Debug/net10.0/DriveStandIn.dll" "$driver" "$port" > "$port.log" &
standin=$!
trap 'kill $standin 2> /dev/null || true' EXIT INT TERM
while [ ! -e "$port" ]; do sleep 0.1; done
dotnet run --no-build --project "$project" -- "$port"
echo
echo "frames received by the stand-in : $port.log"
