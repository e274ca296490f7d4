#!/usr/bin/env bash
# Installs what the build and the runs need (Mono from Debian's packages, the pwsh tool from
# NuGet into .tools), builds the whole solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
sudo=
[ "$(id -u)" = 0 ] || sudo=sudo
if ! command -v mono-service >/dev/null || ! command -v mcs >/dev/null; then
    $sudo apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mono-complete >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
export PATH="$PWD/.tools:$PATH"
export MONO_IOMAP=all
MONO_REGISTRY_PATH="$(mktemp -d)"
export MONO_REGISTRY_PATH
dotnet build Telvino.slnx
dotnet test tests/Telvino.Tests --no-build
