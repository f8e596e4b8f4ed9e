#!/usr/bin/env bash
# ./zallanex.sh test   installs what is missing, builds the launcher and the stand-ins, and runs the tests.
# ./zallanex.sh start  starts the launcher here with the stand-ins (see README.md); arguments after it go to ZallaNex.exe.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
stubs=$root/stubs

build() {
  local need=()
  for tool in mono:mono-complete Xvfb:xvfb xvfb-run:xvfb xauth:xauth gcc:gcc trayer:trayer; do
    command -v "${tool%%:*}" >/dev/null || need+=("${tool#*:}")
  done
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
  mkdir -p "$stubs/build"
  for lib in dwmapi uxtheme user32; do gcc -shared -fPIC -o "$stubs/build/lib$lib.so" "$stubs/winapi.c"; done
  mcs -nologo -r:System.Web.Extensions -out:"$stubs/build/OnlineService.exe" "$stubs/OnlineService.cs"
  mcs -nologo -out:"$stubs/build/Playtime_Multiplayer.exe" "$stubs/Playtime_Multiplayer.cs"
  dotnet build "$root/ZallaNex.csproj" -c Release -nologo -v q
}

export MONO_IOMAP=all LD_LIBRARY_PATH=$stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
case "${1:-}" in
  test)
    build
    export XDG_DATA_HOME=$(mktemp -d) ZALLANEX_SERVER=http://127.0.0.1:8770 ZALLANEX_STUBS=$stubs/build
    xvfb-run -a dotnet test "$root/tests/ZallaNex.Tests.csproj" -nologo
    ;;
  start)
    shift
    build >/dev/null
    port=${ZALLANEX_PORT:-8765}
    home=${ZALLANEX_HOME:-$root/run}
    files=${ZALLANEX_FILES:-$home/files}
    mkdir -p "$home/ProgramFiles" "$files"
    [ -f "$files/tailscale-setup.msi" ] || echo "stand-in installer" > "$files/tailscale-setup.msi"
    cp -u "$root/bin/Release/net48/ZallaNex.exe" "$home/"
    if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
      mono "$stubs/build/OnlineService.exe" "$port" "$files" ${ZALLANEX_ACCOUNTS:-alice=alice-token bob=bob-token} > "$home/online-service.log" 2>&1 &
      sleep 1
    fi
    if [ -z "${DISPLAY:-}" ]; then
      export DISPLAY=:77
      Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 &
      sleep 1
    fi
    tray=; for pid in $(pgrep -x trayer); do grep -qzx "DISPLAY=$DISPLAY" "/proc/$pid/environ" && tray=$pid; done
    [ -n "$tray" ] || { trayer --edge bottom --align right --widthtype pixel --width 120 --height 24 >/dev/null 2>&1 & }
    export PATH=$stubs:$PATH ZALLANEX_SERVER=http://127.0.0.1:$port ProgramFiles=$home/ProgramFiles
    export ZALLANEX_TAILSCALE_URL=$ZALLANEX_SERVER/files/tailscale-setup.msi
    cd "$home" && exec mono ZallaNex.exe "$@"
    ;;
  *) echo "usage: $0 test | start [arguments]" >&2; exit 2 ;;
esac
