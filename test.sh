#!/usr/bin/env bash
# Builds everything, the serial shim included, and runs all tests under Mono with the shim
# preloaded. Arguments go on to dotnet test (for example --filter ProcessorTests).
set -eu
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -o bin/serial-shim.so stubs/serial-shim.c -ldl
LD_PRELOAD=$PWD/bin/serial-shim.so dotnet test CollectingIDentifierService.slnx "$@"
