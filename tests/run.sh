#!/usr/bin/env bash
# Builds the launcher and runs it as users do (mono launcher.exe args), under an Xvfb of its own,
# each test with a fresh XDG_DATA_HOME (its install goes to Programs/Astra there) and TMPDIR (its log).
[ -n "$IN_XVFB" ] || IN_XVFB=1 exec xvfb-run -a bash "$0"
cd "$(dirname "$0")/../src/Astra-preview/install/dist/win-x64/standalone"
dotnet build -nologo -v q || exit 1
exe=$PWD/bin/Debug/net48/launcher.exe
pass=0 fail=0 base=$(mktemp -d)
trap 'rm -rf "$base"' EXIT
check() { if [ "$2" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
fresh() { export XDG_DATA_HOME=$(mktemp -d -p "$base") TMPDIR=$(mktemp -d -p "$base"); app=$XDG_DATA_HOME/Programs/Astra; }
# Output is read once Astra, which holds the same stdout, has ended too.
run() { out=$(timeout 60 mono "$exe" "$@" 2>&1); rc=$?; }

# Failure report: the install folder can't be made under a plain file.
fresh; XDG_DATA_HOME=$XDG_DATA_HOME/file; touch "$XDG_DATA_HOME"
timeout 60 mono "$exe" & pid=$!
win=$(timeout 30 xdotool search --sync --name '^BRAVEVIA Astra Error$' 2>/dev/null | head -1)
check "error dialog shown" "$win"
[ "$win" ] && xdotool key --window "$win" Return 2>/dev/null
wait $pid; rc=$?
check "exit 1 after OK, got $rc" "$([ $rc = 1 ] && echo y)"
check "exception logged" "$(grep IOException "$TMPDIR/astra-launcher.log")"

# First start: installs, writes the marker, starts Astra in the install folder with the arguments.
fresh; run one "two words"
check "first start exits 0, got $rc" "$([ $rc = 0 ] && echo y)"
check "marker holds 0.3.0" "$([ "$(cat "$app/version-0.3.0.marker")" = 0.3.0 ] && echo y)"
check "Astra started: $out" "$(grep -F "Astra [one] [two words] in $app ASTRA_SMOKE_TEST=" <<<"$out")"
check "no smoke variable: $out" "$(grep 'SMOKE_TEST=$' <<<"$out")"

# Later start: no extraction while Astra.exe and the marker are there; again once either is gone.
rm "$app/Astra.exe.config"; run
check "nothing extracted again" "$([ ! -e "$app/Astra.exe.config" ] && echo y)"
for gone in Astra.exe version-0.3.0.marker; do
  rm -f "$app/Astra.exe.config" "$app/$gone"; run
  check "extracted again without $gone" "$([ -e "$app/Astra.exe.config" ] && grep -F 'Astra [] in' <<<"$out")"
done

# Smoke test: Astra gets ASTRA_SMOKE_TEST=1, and the launcher waits and returns Astra's exit code.
fresh; run --smoke-test
check "smoke variable set: $out" "$(grep -F 'Astra [--smoke-test] in' <<<"$out" | grep 'ASTRA_SMOKE_TEST=1$')"
printf '#!/bin/sh\nsleep 1\nexit 7\n' > "$app/Astra.exe"; chmod +x "$app/Astra.exe"
timeout 60 mono "$exe" --smoke-test; rc=$?
check "smoke test returns Astra's exit code 7, got $rc" "$([ $rc = 7 ] && echo y)"

echo "$pass passed, $fail failed"
[ $fail = 0 ]
