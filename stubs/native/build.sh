#!/usr/bin/env bash
# Builds the native stand-ins of Windows DLLs: one lib<dll>.so per DLL named in exports.txt (or in
# the list given as second argument), from standin.c, into OUTDIR. Mono resolves
# [DllImport("kernel32")] and [DllImport("kernel32.dll")] to libkernel32.so, case-sensitively, so a
# DLL spelled in several cases gets one library and a symbolic link per other spelling.
# Usage: stubs/native/build.sh OUTDIR [EXPORTS_LIST]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?usage: build.sh OUTDIR [EXPORTS_LIST]}
list=${2:-$here/exports.txt}
mkdir -p "$out"
out=$(cd "$out" && pwd)
gen=$(mktemp -d)
trap 'rm -rf "$gen"' EXIT

while read -r dll name _; do
    [[ -z "$dll" || "$dll" == \#* ]] && continue
    dll=${dll%.dll}
    lower=${dll,,}
    echo "X($name)" >> "$gen/$lower.list"
    if [[ "$dll" != "$lower" ]]; then
        echo "$dll" >> "$gen/$lower.aliases"
    fi
done < "$list"

for exports in "$gen"/*.list; do
    [[ -e "$exports" ]] || break
    lower=$(basename "$exports" .list)
    gcc -shared -fPIC -O2 -Wall -Werror -fvisibility=hidden -DDLL="\"$lower\"" -DEXPORTS="\"$exports\"" \
        -Wl,-soname,"lib$lower.so" -o "$out/lib$lower.so" "$here/standin.c"
    if [[ -f "$gen/$lower.aliases" ]]; then
        sort -u "$gen/$lower.aliases" | while read -r alias; do ln -sfn "lib$lower.so" "$out/lib$alias.so"; done
    fi
done
