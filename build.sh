#!/bin/bash
# Installs what is missing from Debian and builds the site, the stand-ins and the tests.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-devel mono-fastcgi-server4 nginx-light libmono-microsoft-web-infrastructure1.0-cil; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build src/bratalix.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
dotnet build stubs/Gateways/Gateways.csproj -nologo -v q
[ -d tests ] && dotnet build tests -nologo -v q
true
