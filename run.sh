#!/usr/bin/env bash
# Lays out a run folder and starts the program here, as its Linux deployment expects it:
#   ./run.sh server   publish the server to run/web, link /app/BELTADOR-KIT to it, copy the
#                     stand-in modules into its modules/, provide python3.7, start the server
#                     on 127.0.0.1:8184.
#   ./run.sh tray     the same folder, plus the tray launcher, started under Xvfb with trayer.
#   ./run.sh layout   only lay out the folder.
set -euo pipefail
top="$(cd "$(dirname "$0")" && pwd)"
run="${BELTADOR_RUN_DIR:-$top/run}"
web="$run/web"

layout() {
    mkdir -p "$web" "$run/python/bin"
    dotnet publish "$top/002_ZalreBex/src/ZalreBex.csproj" -c Release -o "$web" --nologo -v q
    cp "$web/BELTADOR-KIT" "$web/BELTADOR-KIT.exe"
    mkdir -p /app && ln -sfn "$web" /app/BELTADOR-KIT
    rm -rf "$web/modules" && mkdir -p "$web/modules" "$web/projects"
    for module in "$top"/stubs/*/main.py; do cp -r "$(dirname "$module")" "$web/modules/"; done
    [ -d "$top/stubs/module-types" ] && cp -r "$top"/stubs/module-types/. "$web/"
    # The interpreter the code names: a copy of this machine's Python 3, so that the helpers run
    # under their own executable path (the settings' PythonPath) and stopping finds only them.
    rm -f "$run/python/bin/python3.7" && cp "$(readlink -f /usr/bin/python3)" "$run/python/bin/python3.7"
    # The tray launcher beside web/, and the browser stand-in under the names the tray runs.
    dotnet build "$top/001_AllaLix/src/AllaLix.csproj" -c Release -o "$run/tray-build" --nologo -v q
    cp "$run"/tray-build/*.exe "$run"/tray-build/*.dll "$run"/tray-build/*.config "$run/"
    mkdir -p "$run/browser"
    for name in xdg-open chrome; do cp "$top/stubs/browser/xdg-open" "$run/browser/$name"; done
}

case "${1:-server}" in
    layout) layout ;;
    server)
        layout
        cd "$web"
        PATH="$run/python/bin:$PATH" ASPNETCORE_URLS="${ASPNETCORE_URLS:-http://127.0.0.1:8184}" exec ./BELTADOR-KIT ;;
    tray)
        layout
        export DISPLAY="${DISPLAY:-:99}"
        if ! xdpyinfo >/dev/null 2>&1; then Xvfb "$DISPLAY" -screen 0 1280x800x24 & sleep 2; fi
        pgrep -x trayer >/dev/null || { trayer --edge top --align right --widthtype pixel --width 120 --height 24 & sleep 1; }
        cd "$run"
        PATH="$run/browser:$run/python/bin:$PATH" MONO_IOMAP=all exec mono AllaLix.exe ;;
    *) echo "usage: $0 server|tray|layout" >&2; exit 2 ;;
esac
