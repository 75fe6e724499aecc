#!/usr/bin/env bash
# Runs the built EVA.exe under Mono in its own Xvfb, once per job of shared/jobs.md and per rule the
# jobs rest on, each from a fresh folder; prints a line per case, then "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
[ "${1:-}" = --in-xvfb ] || exec xvfb-run -a bash "$0" --in-xvfb
dotnet build src/EVA.csproj -c Release -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
out=$PWD/src/bin/Release/net48 stubs=$PWD/stubs work=$(mktemp -d) pass=0 fail=0
trap 'rm -rf "$work"' EXIT

# new NAME: a fresh case folder $c holding EVA.exe; gui CODE: an eva_gui.py that prints and exits with CODE
new() { c=$work/$1; mkdir -p "$c/tmp"; cp "$out/EVA.exe" "$out/EVA.exe.config" "$c"; }
bundle() { cp -r "$stubs/python" "$c"; }
gui() { printf 'import sys\nprint("gui out")\nprint("gui err", file=sys.stderr)\nsys.exit(%s)\n' "$1" > "$c/eva_gui.py"; }
# fake FILE TARGET: a Python at $c/FILE that records its call in $c/calls and hands on to TARGET
fake() {
  mkdir -p "$(dirname "$c/$1")"
  printf '#!/bin/sh\necho "$0 $*" >> "%s/calls"\nexec "%s" "$@"\n' "$c" "$2" > "$c/$1"; chmod +x "$c/$1"
}
# run NAME CODE TITLE PATH-ENTRY CHECK: runs EVA.exe from $c as a user does, closes the dialog, and
# passes when the exit code, the dialog's title ('' for none) and the shell condition CHECK all hold.
run() {
  PATH="$PATH;$4" LOCALAPPDATA=$c/la ProgramFiles=$c/pf TMPDIR=$c/tmp MONO_IOMAP=all timeout 60 mono "$c/EVA.exe" &
  local pid=$! title= code
  if [ -n "$3" ]; then
    local id=$(timeout 30 xdotool search --sync --onlyvisible --name EVA | head -1)
    [ -n "$id" ] && title=$(xdotool getwindowname "$id") && xdotool windowfocus --sync "$id" key Return
  fi
  wait $pid; code=$?
  if [ "$code" = "$2" ] && [ "$title" = "$3" ] && eval "$5"; then pass=$((pass + 1)); echo "ok   $1"
  else fail=$((fail + 1)); echo "FAIL $1 (exit $code, dialog '$title')"; fi
}
log='$c/logs/gui_launch.log'
first() { echo "head -1 \$c/calls | grep -q '$1'"; }
imports='-c import tkinter, numpy, sounddevice, speech_recognition, pynput, comtypes, edge_tts'

new job1; bundle; gui 0
run "job 1: the bundled Python starts the GUI" 0 "" "" "grep -q 'gui out' $log && grep -q 'gui err' $log"
new job2; bundle
run "job 2: a missing eva_gui.py is reported" 1 "EVA 启动失败" "" "[ ! -e $log ]"
new job3; gui 0; fake p/pythonw.exe "$stubs/python/pythonw.exe"; fake p/python.exe "$stubs/python/python.exe"
run "job 3: a system Python on PATH, its python.exe checks" 0 "" "$c/p" \
  "$(first "$c/p/python.exe $imports") && grep -q '$c/p/pythonw.exe -X faulthandler' \$c/calls"
new job4; gui 0
run "job 4: no Python is reported" 1 "EVA 运行环境缺失" "" true
new job5-bundled; bundle; gui 0; rm "$c/python/Lib/site-packages/edge_tts.py"
run "job 5: missing packages of the bundled Python" 2 "EVA 运行环境不完整" "" \
  "grep -q edge_tts $log && ! grep -q 'gui out' $log"
new job5-unstartable; bundle; gui 0; chmod -x "$c/python/python.exe"
run "job 5: a Python that can't be started leaves the reason in the log" 2 "EVA 运行环境不完整" "" "grep -q Exception $log"
new job5-system; gui 0; fake p/pythonw.exe python3
run "job 5: missing packages of a system Python" 2 "EVA 缺少依赖" "$c/p" "grep -q 'No module named' $log"
new job6; bundle; gui 3
run "job 6: a GUI exiting with 3 is reported" 3 "EVA 启动失败" "" "grep -q 'gui err' $log"
new job7; bundle; gui 0; touch "$c/logs"
run "job 7: the log falls back to TEMP/EVA-logs" 0 "" "" "grep -q 'gui out' \$c/tmp/EVA-logs/gui_launch.log"

new venv-first; gui 0; fake .venv311/Scripts/pythonw.exe "$stubs/python/pythonw.exe"; fake p/pythonw.exe python3
run "system Python: .venv311 comes before PATH" 0 "" "$c/p" "$(first .venv311)"
new windowsapps; gui 0; fake w/WindowsApps/pythonw.exe python3; fake p/pythonw.exe "$stubs/python/pythonw.exe"
run "system Python: a \\WindowsApps\\ PATH entry is skipped" 0 "" "$c/w\\WindowsApps\\;$c/p" "$(first "$c/p/")"
new install-folders; gui 0; fake la/Programs/Python/Python311/pythonw.exe "$stubs/python/pythonw.exe"
fake pf/Python312/pythonw.exe python3
run "system Python: %LOCALAPPDATA%\\Programs\\Python\\Python* before %ProgramFiles%" 0 "" "" "$(first Python311)"
new program-files-bin; gui 0; fake pf/Python312/bin/pythonw.exe "$stubs/python/pythonw.exe"
run "system Python: %ProgramFiles%\\Python*\\bin\\pythonw.exe" 0 "" "" "$(first Python312.bin)"
new pyw; gui 0; fake p/pyw.exe "$stubs/py/pyw.exe"
PYTHONPATH=$stubs/python/Lib/site-packages run "system Python: pyw.exe gets -3 before -c and -X" 0 "" "$c/p" \
  "grep -q 'pyw.exe -3 $imports' \$c/calls && grep -q 'pyw.exe -3 -X faulthandler' \$c/calls"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
