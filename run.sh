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
}

case "${1:-server}" in
    layout) layout ;;
    server)
        layout
        cd "$web"
        PATH="$run/python/bin:$PATH" ASPNETCORE_URLS="${ASPNETCORE_URLS:-http://127.0.0.1:8184}" exec ./BELTADOR-KIT ;;
    *) echo "usage: $0 server|tray|layout" >&2; exit 2 ;;
esac
