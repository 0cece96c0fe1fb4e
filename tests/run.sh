#!/usr/bin/env bash
# Builds the service, then runs bin/Agent.exe under mono-service in a new run folder for each case.
# The stand-ins of one cycle run side by side, so the checks count lines of run/calls and read their
# order only across cycles.
cd "$(dirname "$0")/.." && dotnet build src/Agent.csproj -o bin -nologo -v q >/dev/null || exit 1
r=$PWD/run a='C:\Program Files\VALRIVIA\Agent\' passed=0 failed=0
log="$r/${a}tmp\log"
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
n() { grep -scxF -- "$1" "$r/calls"; }
until_ok() { for _ in $(seq 600); do eval "$1" && return; sleep 0.2; done; }
lay() { rm -rf "$r" && sh stubs/layout.sh "$r"; }
start() { "$@" mono-service --no-daemon -d:"$r" -l:"$r/lock" "$PWD/bin/Agent.exe" >/dev/null 2>&1 & svc=$!; }
first_pass='[ "$(n cli.exe)$(n env.exe)$(n core.exe)" = 111 ]'
stop() {
  until_ok '[ -s "$r/lock" ]' && kill "$(cat "$r/lock")"
  until_ok '! kill -0 $svc 2>/dev/null'
  check "$1: the service ends on a stop" '! kill -0 $svc 2>/dev/null'
  sleep 1
}
message() { echo "init.exe --send ad --$1 --message=$2#VALRIVIA#Agent#Service#-#Current#$3:#$4"; }

lay
printf '9.8.7\n' >"$r/${a}etc\version"
echo old >"$r/${a}tmp\state"
start
until_ok "$first_pass"
check "start: the start message" '[ "$(n "$(message start Starting Version 9.8.7)")" = 1 ]'
check "start: the state file is emptied" '[ -f "$r/${a}tmp\state" ] && [ ! -s "$r/${a}tmp\state" ]'
check "start: the start lines are logged" 'grep -q -- "-- Starting VALRIVIA Agent Service \[Active Directory agent\]$" "$log" && grep -q -- "-- Current Version: 9.8.7$" "$log"'
check "start: the first pass runs cli.exe, env.exe and core.exe" "$first_pass"
check "start: core is logged" 'grep -q -- "-- Core func running..$" "$log"'
stop start
check "stop: the stop message" '[ "$(n "$(message stop Stopping version 9.8.7)")" = 1 ]'
check "stop: the stop line is logged" 'grep -q -- "-- Stopping VALRIVIA Agent Service \[Active Directory agent\]$" "$log"'

lay
start faketime -m -f '+0 x200'
until_ok '[ "$(n env.exe)" = 2 ]'
stop schedule
cycles=$(($(n cli.exe) + $(n 'cli.exe reload') - 1))
check "schedule: $cycles cycles, inventory on the 361st" '[ "$(n env.exe)" = 2 ] && [ $cycles -ge 361 ] && [ $cycles -lt 721 ]'
first_reload=$(awk '$0 == "cli.exe reload" { print n; exit } $0 == "cli.exe" { n++ }' "$r/calls")
check "schedule: reload on cycle 31, then every 30th" '[ "$first_reload" = 31 ] && [ "$(n "cli.exe reload")" = $(((cycles - 1) / 30)) ]'
check "schedule: core every 6 cycles" '[ "$(n core.exe)" = $((1 + (cycles - 1) / 6)) ]'
check "schedule: the built-in version" '[ "$(n "$(message start Starting Version 1.0.1)")" = 1 ]'
check "schedule: no state file is made" '[ ! -e "$r/${a}tmp\state" ]'

lay
rm "$r/${a}sbin\init.exe"
start
until_ok "$first_pass"
check "no init.exe: the start error is logged" 'grep -q -- "-- onStart Error..$" "$log"'
check "no init.exe: the worker still runs" "$first_pass"
stop "no init.exe"
check "no init.exe: the stop error is logged" 'grep -q -- "-- onStop Error..$" "$log"'

lay
rm "$r/${a}bin\cli-2.0.exe"
start faketime -m -f '+0 x200'
until_ok '[ "$(n core.exe)" = 2 ] || ! kill -0 $svc 2>/dev/null'
check "no cli: the service goes on, and core runs on the 7th cycle" '[ "$(n core.exe)" = 2 ] && kill -0 $svc 2>/dev/null'
check "no cli: the missing cli is logged on each cycle" '[ "$(grep -c -- "-- init_Users Error..$" "$log")" -ge 7 ]'
stop "no cli"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
