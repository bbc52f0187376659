#!/bin/bash
# The sample run: builds, starts the stand-in server (stubs/ApiServer) on 127.0.0.1:8090 in the
# background, lays out a fresh working folder with the sample settings and content, and runs the
# bot there in the foreground. The stand-in stops when the bot exits.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
stubs=$root/stubs
dotnet build "$root" -v q -nologo
run=$(mktemp -d /tmp/tbot-sample.XXXXXX)
mkdir "$run/api"
(cd "$run/api" && exec mono "$stubs/ApiServer/bin/Debug/net48/ApiServer.exe" 8090 "$stubs/data") &
server=$!
trap 'kill $server' EXIT
cp -r "$stubs/Settings.xml" "$stubs/icon.png" "$stubs/horoscope" "$run/"
# The code joins each content folder and "\<Weekday>": on Linux that is one folder's name.
for type in morning noon evening midnight month; do
  for day in Monday Tuesday Wednesday Thursday Friday Saturday Sunday; do
    mkdir -p "$run/content/$type\\$day"
    cp "$stubs"/content/* "$run/content/$type\\$day/"
  done
done
echo "working folder: $run (the photos the stand-in received: $run/api)"
cd "$run"
VK_API_URL=http://127.0.0.1:8090 mono "$root/src/bin/Debug/net48/TBotTimeManagment.exe"
