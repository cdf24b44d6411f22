#!/usr/bin/env bash
# Starts BrineZo here, on Linux, with the stand-ins (README, "Running it here"):
#   stubs/start.sh [DIR]   (default: /tmp/brinezo-try)
# Builds the App (Linux configuration), StandIns and the native stand-ins; starts Xvfb when no
# DISPLAY is set (installing what a new machine lacks); then, in a network namespace of its own
# that has only loopback, runs the stand-in meters and services and the program, with stubs/ first
# on PATH (xdg-open) and the BM_ settings pointing at the stand-ins. The program's settings,
# secrets and logs, and the stand-ins' files and output, are kept in DIR: an empty or new DIR is a
# first run. When the program exits the stand-ins are stopped, and its exit code is returned.
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
app="$repo/src/BrineZo.App/bin/Debug/net10.0"
standins="$repo/stubs/StandIns/bin/Debug/net10.0"

if [ "${1:-}" = "--inside" ]; then
    # The second half, inside the namespace: loopback up with multicast for mDNS (the mDNS library
    # joins its group on the interface the multicast route names), then the stand-ins, then the program.
    dir="$2"
    ip link set lo up
    ip link set lo multicast on
    ip route add 224.0.0.0/4 dev lo
    pids=()
    stop_standins() {
        [ ${#pids[@]} -gt 0 ] && kill "${pids[@]}" 2>/dev/null || true
        wait "${pids[@]}" 2>/dev/null || true
        rm -f "$dir/brinezo.pid"
    }
    trap stop_standins EXIT
    run() { # NAME PORT COMMAND...: one stand-in, its output in DIR/standins/NAME.log
        local name="$1" port="$2"; shift 2
        "$@" >"$dir/standins/$name.log" 2>&1 </dev/null &
        pids+=($!)
        for _ in $(seq 100); do
            (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return 0
            kill -0 "${pids[-1]}" 2>/dev/null || break
            sleep 0.2
        done
        echo "start.sh: the $name stand-in didn't start; DIR/standins/$name.log says:" >&2
        cat "$dir/standins/$name.log" >&2
        exit 1
    }
    tls=(--cert "$dir/cert/cert.pem" --key "$dir/cert/key.pem")
    run meter-desk 8081 "$standins/StandIns" meter 8081 --presets "$dir/standins/meter-desk.presets.json"
    run meter-doorway 8082 "$standins/StandIns" meter 8082 --edition 42 --com COM3 --no-wifi --ssid BrineZo-Office \
        --presets "$dir/standins/meter-doorway.presets.json"
    # The Teams source only connects while a process named ms-teams runs.
    run teams 8124 "$dir/bin/ms-teams" teams 8124
    run slack 8091 "$standins/StandIns" slack 8091 --client-id "$BM_SLACK_CLIENT_ID" --tokens "$dir/standins/slack.tokens.json"
    run google 8092 "$standins/StandIns" google 8092 --client-id "$BM_GOOGLE_CLIENT_ID" --tokens "$dir/standins/google.tokens.json"
    run graph 8093 "$standins/StandIns" graph 8093 "${tls[@]}" --client-id "$BM_MICROSOFT_CLIENT_ID" --tokens "$dir/standins/graph.tokens.json"
    run ics 8094 "$standins/StandIns" ics 8094 "${tls[@]}"
    run report 8095 "$standins/StandIns" report 8095 "${tls[@]}" --dir "$dir/reports"

    dotnet "$app/BrineZo.dll" &
    program=$!
    echo "$program" >"$dir/brinezo.pid"
    echo "start.sh: BrineZo runs as process $program (DIR/brinezo.pid); logs in $XDG_DATA_HOME/BrineZo/logs"
    # Ctrl+C (the program and stand-ins, started in the background, ignore it) or a TERM to this
    # script ends the program as a shutdown does: SIGTERM, meters off, then the stand-ins stop.
    trap 'kill -TERM "$program" 2>/dev/null' INT TERM
    rc=0
    wait "$program" || rc=$?
    while kill -0 "$program" 2>/dev/null; do rc=0; wait "$program" || rc=$?; done
    echo "start.sh: BrineZo ended with exit code $rc; stopping the stand-ins"
    exit "$rc"
fi

dir="$(realpath -m "${1:-/tmp/brinezo-try}")"
command -v dotnet >/dev/null || { echo "start.sh: the .NET SDK is missing" >&2; exit 1; }

# What a new machine lacks: Debian packages, installed with apt-get.
missing=()
want() { dpkg -s "$1" >/dev/null 2>&1 || missing+=("$1"); }
command -v python3 >/dev/null || missing+=(python3)
[ -z "${DISPLAY:-}" ] && want xvfb
for p in gcc libc6-dev libx11-dev curl openssl iproute2 util-linux fontconfig fonts-dejavu-core \
    libfontconfig1 libice6 libsm6 libxrandr2 libxi6 libxcursor1 libxext6; do want "$p"; done
if [ ${#missing[@]} -gt 0 ]; then
    sudo=""; [ "$(id -u)" -ne 0 ] && sudo="sudo"
    echo "start.sh: installing ${missing[*]}"
    $sudo apt-get update -qq
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

echo "start.sh: building"
dotnet build "$repo/src/BrineZo.App/BrineZo.App.csproj" -nologo -v q -clp:ErrorsOnly
dotnet build "$repo/stubs/StandIns/StandIns.csproj" -nologo -v q -clp:ErrorsOnly
"$repo/stubs/wlanapi/build.sh" "$app"
"$repo/stubs/user32/build.sh" "$app"

# DIR: the program's home and app data, the stand-ins' files, their output.
mkdir -p "$dir"/{home,config,data,cache,state,serial,standins,reports,bin}
"$repo/stubs/report-cert.sh" "$dir/cert" >/dev/null
ln -sf "$standins/StandIns" "$dir/bin/ms-teams"
# The BrineZo tools' stand-in (stubs/brinezo), linked into the user site-packages of DIR's HOME as
# the first python3 on PATH sees it from the program's working folder (its local app data): the
# program runs that python3 there with -E, which ignores PYTHONPATH.
site="$(cd "$dir/data" && HOME="$dir/home" python3 -E -c 'import site; print(site.getusersitepackages())')"
mkdir -p "$site" && ln -sfn "$repo/stubs/brinezo" "$site/brinezo"
# The nearby networks the wlanapi stand-in lists (format at the top of stubs/wlanapi/wlanapi.c).
[ -e "$dir/wlan.json" ] || cat >"$dir/wlan.json" <<'EOF'
{"interfaces": [{"denied": false, "networks": [
    {"ssid": "BrineZo-Office", "signal": 82, "secured": true, "connected": true, "mhz": [2437, 5180]},
    {"ssid": "Guest", "signal": 45, "secured": false, "connected": false, "mhz": [2412]}]}]}
EOF
# The registry as a new Windows has it: the camera and microphone allowed in the privacy settings,
# so their consent store can be read (an app using one is added as the README says).
store='HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore'
[ -e "$dir/registry.json" ] || cat >"$dir/registry.json" <<EOF
{"$store\\\\webcam": {"Value": "Allow"},
 "$store\\\\microphone": {"Value": "Allow"}}
EOF

export HOME="$dir/home" XDG_CONFIG_HOME="$dir/config" XDG_DATA_HOME="$dir/data" \
    XDG_CACHE_HOME="$dir/cache" XDG_STATE_HOME="$dir/state"
export PATH="$repo/stubs:$PATH" SSL_CERT_FILE="$dir/cert/trust.pem"
export BM_REGISTRY_FILE="$dir/registry.json" BM_WLAN_FILE="$dir/wlan.json" BM_SERIAL_DIR="$dir/serial"
export BM_SLACK_CLIENT_ID=standin-slack BM_SLACK_API=http://127.0.0.1:8091/api/ \
    BM_SLACK_AUTHORIZE=http://127.0.0.1:8091/oauth/v2/authorize
export BM_GOOGLE_CLIENT_ID=standin-google BM_GOOGLE_CALENDAR_API=http://127.0.0.1:8092/ \
    BM_GOOGLE_AUTH=http://127.0.0.1:8092/ BM_GOOGLE_TOKEN=http://127.0.0.1:8092/
export BM_MICROSOFT_CLIENT_ID=standin-microsoft BM_MICROSOFT_AUTHORITY=https://127.0.0.1:8093/organizations
export BM_GRAPH=https://127.0.0.1:8093/v1.0/ BM_REPORT_SERVICE=https://127.0.0.1:8095/v1/reports

xvfb=""
stop_xvfb() { [ -n "$xvfb" ] && kill "$xvfb" 2>/dev/null || true; }
trap stop_xvfb EXIT
if [ -z "${DISPLAY:-}" ]; then
    n=99
    while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
    # A session of its own: Xvfb takes Ctrl+C for itself, and the program must outlive it.
    setsid Xvfb ":$n" -screen 0 1920x1080x24 -nolisten tcp >"$dir/xvfb.log" 2>&1 &
    xvfb=$!
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
    export DISPLAY=":$n"
    echo "start.sh: Xvfb on display $DISPLAY"
fi

echo "start.sh: the program and the stand-ins run in a network namespace with only loopback; in $dir"
ns=(unshare -n); [ "$(id -u)" -ne 0 ] && ns=(unshare -rn)
rc=0
"${ns[@]}" -- bash "$0" --inside "$dir" || rc=$?
exit "$rc"
