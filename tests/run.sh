#!/usr/bin/env bash
# MDACheck's job and its branches, run as its users run it: out/MDACheck started from out/ under
# the Xvfb that `make test` starts, on a device list and registry store made for each case. What
# the box shows is read through the clipboard (Ctrl+C), then the box is closed with Return.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0 failed=0
firmware='{f2e7dd72-6468-4e36-b6f1-6488f42c1b52} UEFI\RES_{5a3f9b21-0c1d-4e8a-9b7c-3d2e1f0a4b6c}&REV_10'
network='{4d36e972-e325-11ce-bfc1-08002be10318} PCI\VEN_8086&DEV_15B7&SUBSYS_00001028'

# The warning as mtlanguage.ini gives it for a section: line one, a blank line, lines two and three.
warning() {
  iconv -f UTF-16 -t UTF-8 "$root/src/mtlanguage.ini" | tr -d '\r' |
    awk -v s="[$1]" '/^\[/ { on = ($0 == s) } on && sub(/^_MDA[123]=/, "") { print; if (++n == 1) print "" }'
}

# shown LANG STATUS DEVICE...: the text of the box the program shows, or "exit N" when it ends
# without one.
shown() {
  local lang=$1 status=$2 text='' pid
  shift 2
  rm -rf "${work:?}"/*
  printf '%s\n' "$@" > "$work/devices.txt"
  local key="$work/registry/LocalMachine/hardware/uefi/esrt/{5a3f9b21-0c1d-4e8a-9b7c-3d2e1f0a4b6c}"
  mkdir -p "$key"
  printf '<values>\n<value name="LastAttemptStatus"\ntype="int">%s</value>\n</values>\n' "$status" > "$key/values.xml"
  (cd "$root/out" && exec env -u LC_ALL LANG="$lang" SETUPAPI_DEVICES="$work/devices.txt" \
    MONO_REGISTRY_PATH="$work/registry" ./MDACheck) &
  pid=$!
  for _ in $(seq 60); do
    sleep 0.5
    if ! kill -0 $pid 2>/dev/null; then
      wait $pid
      echo "exit $?"
      return
    fi
    xdotool key ctrl+c
    text=$(timeout 2 xclip -o -selection clipboard 2>/dev/null) && [ -n "$text" ] && break
  done
  if [ -n "$text" ]; then xdotool key Return; else kill $pid; fi
  wait $pid
  printf '%s\n' "$text" | awk '/^-+$/ { n++; next } n == 2'
}

check() {
  if [ "$2" = "$3" ]; then
    passed=$((passed + 1))
    echo "ok: $1"
  else
    failed=$((failed + 1))
    printf 'FAILED: %s\n  expected: %s\n  shown: %s\n' "$1" "$2" "$3"
  fi
}

check "status 7, en_US: the English warning" "$(warning en-us)" "$(shown en_US.UTF-8 7 "$network" "$firmware")"
check "status 6, de_DE: the German warning" "$(warning de)" "$(shown de_DE.UTF-8 6 "$firmware")"
check "status 1: no warning" "exit 0" "$(shown en_US.UTF-8 1 "$firmware")"
check "no firmware-class device: no warning" "exit 0" "$(shown en_US.UTF-8 7 "$network")"
check "unmapped culture nl_NL: the English warning" "$(warning en-us)" "$(shown nl_NL.UTF-8 7 "$firmware")"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
