#!/usr/bin/env bash
# Writes the Win32 resource file (.res) of the proxy stand-in's file: one string table block (ids
# 96-111) holding the strings the product's native proxy carries (ValviVan.Core.Utilities.IDS):
# 101 name, 102 display name, 103 ProgID, 104 location, 105 attributes, 106 options, 107 file name,
# 108 proxy id (what NativeProxy reads to find a proxy), 109 refresh button text, 110 IPC error text.
# Usage: make-res.sh OUT.res FILENAME
set -euo pipefail
out=${1:?usage: make-res.sh OUT.res FILENAME}
filename=${2:?usage: make-res.sh OUT.res FILENAME}
declare -A strings=(
    [101]="ValviVanExample"
    [102]="ValviVan Example"
    [103]="ValviVan.Example"
    [104]="Desktop"
    [105]="&HA0C00108"
    [106]="0"
    [107]="$filename"
    [108]="b7d6706c33db4848933dbc35c4cd6d47"
    [109]="Refresh"
    [110]="The folder server is not running."
)

le16() { printf "\\x$(printf %02x $(($1 & 255)))\\x$(printf %02x $((($1 >> 8) & 255)))"; }
le32() { le16 $(($1 & 65535)); le16 $((($1 >> 16) & 65535)); }

block=$(mktemp)
trap 'rm -f "$block"' EXIT
for id in $(seq 96 111); do
    value=${strings[$id]:-}
    le16 ${#value} >> "$block"
    printf '%s' "$value" | iconv -f UTF-8 -t UTF-16LE >> "$block"
done
size=$(stat -c %s "$block")

{
    # the empty entry that starts every .res file
    le32 0; le32 32; le16 0xFFFF; le16 0; le16 0xFFFF; le16 0; le32 0; le16 0; le16 0; le32 0; le32 0
    # RT_STRING (6), block 7 (ids 96-111), MOVEABLE|PURE|DISCARDABLE, en-US
    le32 "$size"; le32 32; le16 0xFFFF; le16 6; le16 0xFFFF; le16 7; le32 0; le16 0x1030; le16 0x0409; le32 0; le32 0
    cat "$block"
    for _ in $(seq 1 $(((4 - size % 4) % 4))); do printf '\x00'; done
} > "$out"
