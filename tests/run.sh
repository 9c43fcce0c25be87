#!/usr/bin/env bash
# The test command: builds the kernel32 and NGP module stand-ins, then restores, builds and tests the whole
# solution, with the stand-ins in the test host (LD_PRELOAD for kernel32, LD_LIBRARY_PATH for the NGP module,
# MONO_REGISTRY_PATH for the registry).
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
gcc -shared -fPIC -o stubs/ngp/libChaosNGPModule.so stubs/ngp/ChaosNGPModule.c
export LD_PRELOAD="$PWD/stubs/kernel32/libkernel32.so" MONO_REGISTRY_PATH="$PWD/stubs/registry"
export LD_LIBRARY_PATH="$PWD/stubs/ngp${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet test ChaosLauncher.sln "$@"
