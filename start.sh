#!/usr/bin/env bash
# Builds the service and runs it under mono-service with its stand-ins: the log server replacement,
# one stand-in device (a socat pty pair, plugged by adding its line to the WMI device file once the
# service runs) and the serial shim preloaded. Ctrl-C or SIGTERM stops it through OnStop.
# Everything a run makes is under run/: device (the device's end of its serial line), devices.txt
# (the WMI device file), logserver.log (the log server's lines) and eventlog/ (the event log).
set -eu
cd "$(dirname "$0")"
run=$PWD/run
mkdir -p "$run/eventlog" bin
dotnet build -v q Service/Service.csproj
gcc -shared -fPIC -o bin/serial-shim.so stubs/serial-shim.c -ldl
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/logserver.py 127.0.0.1:8777 > "$run/logserver.log" &
socat pty,raw,echo=0,link="$run/ttyCID0" pty,raw,echo=0,link="$run/device" &
: > "$run/devices.txt"
(until grep -q ServiceHeartbeatLogEntry "$run/logserver.log"; do sleep 1; done
 printf 'USB\\VID_2047&PID_0300\\0001\tGallaDor Collecting IDentifier (%s)\n' "$run/ttyCID0" > "$run/devices.txt") &
rm -f "$run/service.lock"
CID_WMI_DEVICES=$run/devices.txt MONO_EVENTLOG_TYPE=local:$run/eventlog LD_PRELOAD=$PWD/bin/serial-shim.so \
  mono-service --debug -d:Service/bin/Debug/net48 -l:"$run/service.lock" Service.exe &
service=$!
trap 'kill -TERM $service' INT TERM
wait $service || wait $service
