#!/bin/sh
# Start command of the two Zalbetro console programs, against the stand-in assemblies. The programs load the host's
# assemblies from fixed Windows paths; Mono on Linux reads such a path as one file name in the working folder, so the
# stand-ins are copied under those names into a scratch folder and the program runs there.
# Usage: sh stubs/consoles.sh program|inspector [build folder, default build/]
set -e
out=$(cd "${2:-$(dirname "$0")/../build}" && pwd)
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
cp "$out"/*.dll "$out"/Zalbetro.Program.exe "$out"/Zalbetro.Inspector.exe "$dir"/
cd "$dir"
case "$1" in
  program)
    cp "$out/Grasshopper.dll" 'C:\Program Files\Rhino 8\Plug-ins\Grasshopper\Grasshopper.dll'
    cp "$out/GH_IO.dll" 'C:\Program Files\Rhino 8\Plug-ins\Grasshopper\GH_IO.dll'
    cp "$out/RhinoCommon.dll" 'C:\Program Files\Rhino 8\System\RhinoCommon.dll'
    mono Zalbetro.Program.exe ;;
  inspector)
    gh='C:\Program Files\Rhino 8\Plug-ins\Grasshopper'
    mkdir -p "$gh/Components"
    cp "$out/Grasshopper.dll" "$out/GH_IO.dll" "$gh/"
    cp "$out/ScriptComponents.dll" "$gh/Components/"
    mono Zalbetro.Inspector.exe ;;
  *) echo "usage: sh stubs/consoles.sh program|inspector [build folder]" >&2; exit 2 ;;
esac
