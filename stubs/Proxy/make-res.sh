#!/usr/bin/env bash
# Writes the Win32 resource file (.res) of the proxy stand-in's file: one string table block (ids
# 96-111) holding the strings the product's native proxy carries (ValviVan.Core.Utilities.IDS):
# 101 name, 102 display name, 103 ProgID, 104 location, 105 attributes, 106 options, 107 file name,
# 108 proxy id (what NativeProxy reads to find a proxy), 109 refresh button text, 110 IPC error text;
# the proxy's ids (RCDATA 1: the proxy, interface, type library, folder, context menu, trace and property
# sheet handler ids as 16-byte GUIDs, each the MD5 of the one before, as Patcher derives them; the proxy stand-in
# reads its ids there, where the real proxy has them in its code); and its icon (RT_ICON 1, a 16x16 32-bit
# image, opaque blue, in the icon group named MAINICON as C++ projects name it). The ids are the product's generic proxy's, of which Patcher makes
# per-application copies.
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
    [108]="479f41708d804bb18f3a374abb272c2e"
    [109]="Refresh"
    [110]="The folder server is not running."
)

le16() { printf "\\x$(printf %02x $(($1 & 255)))\\x$(printf %02x $((($1 >> 8) & 255)))"; }
le32() { le16 $(($1 & 65535)); le16 $((($1 >> 16) & 65535)); }

block=$(mktemp)
for id in $(seq 96 111); do
    value=${strings[$id]:-}
    le16 ${#value} >> "$block"
    printf '%s' "$value" | iconv -f UTF-8 -t UTF-16LE >> "$block"
done
size=$(stat -c %s "$block")

# a GUID's 16 bytes (the first three fields little-endian)
guid() {
    local h=${1//-/}
    for i in 6 4 2 0 10 8 14 12 16 18 20 22 24 26 28 30; do printf "\\x${h:$i:2}"; done
}
ids=$(mktemp)
icon=$(mktemp)
trap 'rm -f "$block" "$ids" "$icon"' EXIT
for id in 479f4170-8d80-4bb1-8f3a-374abb272c2e 5d7fa27d-6418-bb80-0ba6-c254d647c77e 86e97d81-c43a-f2fe-136e-dd958ed85b2f \
    e7c1ba46-a035-dc39-7fb4-fd7780682817 cf0eba9f-6ea4-e6eb-9f10-2e4305d4229e 39a9259f-b1ab-02c5-9205-bb16f911b4cd \
    6033fda0-82e2-f5f3-40a2-dbebcb8a2e0d; do
    guid $id >> "$ids"
done
{
    # BITMAPINFOHEADER (height doubled: color image and mask), 256 BGRA pixels, then the AND mask (16 rows of 4 bytes)
    le32 40; le32 16; le32 32; le16 1; le16 32; le32 0; le32 1088; le32 0; le32 0; le32 0; le32 0
    for _ in $(seq 1 256); do printf '\xff\x00\x00\xff'; done
    for _ in $(seq 1 64); do printf '\x00'; done
} > "$icon"
iconsize=$(stat -c %s "$icon")

# one .res entry: DATASIZE TYPE NAME FLAGS FILE
entry() {
    le32 "$1"; le32 32; le16 0xFFFF; le16 "$2"; le16 0xFFFF; le16 "$3"; le32 0; le16 "$4"; le16 0x0409; le32 0; le32 0
    cat "$5"
    for _ in $(seq 1 $(((4 - $1 % 4) % 4))); do printf '\x00'; done
}

{
    # the empty entry that starts every .res file
    le32 0; le32 32; le16 0xFFFF; le16 0; le16 0xFFFF; le16 0; le32 0; le16 0; le16 0; le32 0; le32 0
    # RT_STRING (6), block 7 (ids 96-111), MOVEABLE|PURE|DISCARDABLE, en-US
    entry "$size" 6 7 0x1030 "$block"
    entry 112 10 1 0x0030 "$ids"
    entry "$iconsize" 3 1 0x1010 "$icon"
    # RT_GROUP_ICON (14) "MAINICON" (a named entry: its header holds the UTF-16 name), GRPICONDIR: one 16x16
    # 32-bit image, RT_ICON 1
    le32 20; le32 48; le16 0xFFFF; le16 14; printf 'MAINICON\0' | iconv -f UTF-8 -t UTF-16LE; le16 0
    le32 0; le16 0x1030; le16 0x0409; le32 0; le32 0
    le16 0; le16 1; le16 1; printf '\x10\x10\x00\x00'; le16 1; le16 32; le32 "$iconsize"; le16 1
} > "$out"
