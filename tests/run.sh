#!/usr/bin/env bash
# The test command: builds the kernel32 stand-in, then restores, builds and tests the whole solution,
# with the stand-ins in the test host (LD_PRELOAD for kernel32, MONO_REGISTRY_PATH for the registry).
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
export LD_PRELOAD="$PWD/stubs/kernel32/libkernel32.so" MONO_REGISTRY_PATH="$PWD/stubs/registry"
dotnet test ChaosLauncher.sln "$@"
