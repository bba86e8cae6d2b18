#!/usr/bin/env bash
# Stand-in packing step: builds the stand-in installer into stubs/out and writes
# src/ObvarelPackage for it (URL on 127.0.0.1:OBVAREL_PORT, size, SHA-256, title).
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q -o out
file=out/Obvarel-setup.exe
printf '%s\n' "http://127.0.0.1:${OBVAREL_PORT:-8760}/Obvarel-setup.exe" "$(stat -c %s $file)" \
    "$(sha256sum $file | cut -d ' ' -f 1)" "Obvarel 0.3.60" > ../src/ObvarelPackage
