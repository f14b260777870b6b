#!/usr/bin/env bash
# Usage: bash build.sh test    installs what is missing, builds everything, runs the tests
#        bash build.sh start   builds, starts the stand-ins, then the program
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

install() {
    local packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-data4.0-cil xvfb
        gcc libsqlite3-0 sqlite3 libgpod4 libglib2.0-0 libid3-3.8.3v5 python3 imagemagick"
    if ! dpkg -s $packages >/dev/null 2>&1; then
        apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages
    fi
}

build() {
    dotnet build -c Release -nologo -v q tests/Tests.csproj
    dotnet build -c Release -nologo -v q stubs/iTunes/iTunes.csproj
}

display() {
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
        sleep 1
    fi
}

# The vendor's update server and the error-report server are the stand-in on this machine.
hosts() {
    grep -q "www.vendor.example" /etc/hosts || echo "127.0.0.1 www.vendor.example www.reports.example" >> /etc/hosts
}

export MONO_IOMAP=all
itunes="$root/stubs/iTunes/bin/Release/net48/iTunesStandIn.exe"

case "${1:-}" in
    test)
        install
        build
        display
        hosts
        export TUNEAID_ITUNES="$(dirname "$itunes")" TUNEAID_SERVER="$root/stubs/servers/server.py" TUNEAID_BIN="$root/TuneAid/bin/Release/net48"
        export TUNEAID_PHONE="${TMPDIR:-/tmp}/tuneaid-tests/phone/iPhone"
        mkdir -p "${TMPDIR:-/tmp}/tuneaid-tests"
        cd "${TMPDIR:-/tmp}/tuneaid-tests"
        out=$(mktemp)
        set +e
        mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
            "$root/tests/bin/Release/net48/Tests.dll" -parallel none -noappdomain 2>&1 | tee "$out"
        set -e
        total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$out" | tail -1)
        [ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
        read -r all errors failed <<< "$total"
        echo "$((all - errors - failed)) passed, $((errors + failed)) failed"
        [ "$((errors + failed))" -eq 0 ]
        ;;
    start)
        install
        build
        display
        hosts
        mono "$itunes" --install
        export TUNEAID_PHONE="${TUNEAID_PHONE:-$HOME/iPhone}"
        data="${TUNEAID_SERVER_DATA:-$HOME/.local/share/tuneaid-servers}"
        pgrep -f "stubs/servers/server.py" >/dev/null || (python3 "$root/stubs/servers/server.py" "$data" >/dev/null 2>&1 &)
        exec "$root/TuneAid/bin/Release/net48/TuneAid" "$root/TuneAid/bin/Release/net48/TuneAid.exe"
        ;;
    *)
        echo "usage: bash build.sh test|start" >&2
        exit 2
        ;;
esac
