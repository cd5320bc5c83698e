#!/usr/bin/env bash
# Builds UtilitiF, runs it under Mono on machines laid out in temp folders, and checks what it left there.
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
# The names Program.cs looks for, read from it rather than written again here.
EXE=$(grep -oP 'item\.Contains\("\K[^"]+' src/Program.cs)
SDK=$(grep -oP 'System32\\\K[^"]+\.dll' src/Program.cs | head -n 1)
passed=0; failed=0

check() { # check DESCRIPTION COMMAND...
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

# lay_out: a fresh machine in $T with the stand-in %windir% and the exe in app/, beside its 64bit/ and 32bit/.
lay_out() {
    T=$(mktemp -d)
    cp -a stubs/windir "$T/windir"
    mkdir -p "$T/app/64bit" "$T/app/32bit"
    cp src/bin/Release/net48/UtilitiF.exe src/bin/Release/net48/UtilitiF.exe.config "$T/app/"
    cp stubs/AccessDatabaseEngine_x64.exe "$T/app/64bit/"
    echo own > "$T/app/64bit/own64.dll"
    echo own > "$T/app/32bit/own32.dll"
}

# run_program N: starts the exe, then waits up to 10 s for N lines in calls.log from the programs it started.
run_program() {
    windir="$T/windir" MONO_REGISTRY_PATH="$T/reg" HOME="$T" MONO_IOMAP=all mono "$T/app/UtilitiF.exe"
    for _ in $(seq 50); do
        [ "$(cat "$T/windir/calls.log" 2>/dev/null | wc -l)" -ge "$1" ] && break
        sleep 0.2
    done
}

runasadmin() { # runasadmin REGISTRY_ROOT: the Layers key there marks the installed exe
    grep -A1 -F "name=\"$(echo "$T/inst/$EXE" | tr / '\\')\"" \
        "$1/software/microsoft/windows nt/currentversion/appcompatflags/layers/values.xml" | grep -qF '>~ RUNASADMIN<'
}

# Installed, Ldr64 present: both halves, with the 64-bit DLLs from the installed program's folder.
lay_out
mkdir -p "$T/inst/64bit" "$T/reg/LocalMachine/software/classes/installer/assemblies/$(echo "$T/inst/$EXE" | tr / '|')"
echo inst > "$T/inst/64bit/inst64.dll"
run_program 3
check "installed: user's Layers key marks the exe run-as-administrator" runasadmin "$T/.mono/registry/CurrentUser"
check "installed: machine's Layers key marks the exe run-as-administrator" runasadmin "$T/reg/LocalMachine"
check "installed: System32 gets the installed folder's 64bit DLLs only" \
    test -f "$T/windir/System32/inst64.dll" -a ! -e "$T/windir/System32/own64.dll"
check "installed: SysWOW64 gets the 32bit DLLs beside the exe" test -f "$T/windir/SysWOW64/own32.dll"
check "installed: Ldr64 switched to WOW64" grep -qx "Ldr64 setwow" "$T/windir/calls.log"
check "installed: regsvr32 registers the SDK twice" test "$(grep -c "^Regsvr32 .*$SDK\$" "$T/windir/calls.log")" = 2
rm -rf "$T"

# Not installed, no Ldr64: the 64-bit half only, from the exe's own folder, and the failure logged.
lay_out
rm -rf "$T/windir/Microsoft.NET"
run_program 2
check "not installed: System32 gets the exe's own 64bit DLLs" test -f "$T/windir/System32/own64.dll"
check "not installed: nothing reaches SysWOW64" test -z "$(ls "$T/windir/SysWOW64")"
check "not installed: the engine is installed quietly" \
    grep -qx "AccessDatabaseEngine_x64 /passive /norestart" "$T/windir/calls.log"
check "not installed: Logs.txt records the failed LdrSet" grep -q " = LdrSet" "$T/app/Logs.txt"
rm -rf "$T"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
