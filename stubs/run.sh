#!/usr/bin/env bash
# Starts the SQL Server stand-in (127.0.0.1:14330) and the OptiServer stand-in (127.0.0.1:8091),
# then the host program with the plug-in; stops both stand-ins when the host closes.
here=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all MONO_HELP_VIEWER=xchm
dotnet build "$here/../tests" -nologo -v q || exit 1
bin=bin/Debug/net48
python3 "$here/SqlServer/tds.py" 14330 "$here/SqlServer/cobra.db" & sql=$!
mono "$here/OptiServer/$bin/OptiServer.exe" 8091 "$here/OptiServer/data.json" & optiserver=$!
trap 'kill $sql $optiserver' EXIT
for port in 14330 8091; do
  until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
cd "$here/CobraHost/$bin" && mono CobraHost.exe
