#!/usr/bin/env bash
# Starts the stand-in register on a virtual serial line: socat makes the pair of pseudo-terminals
# /tmp/sybedor-ecr (the library's end, the port Communic.cfg names for device 1) and
# /tmp/sybedor-ecr-register (the register's end). Options go on to the register (see
# register/Program.cs); with none it keeps its tables in stubs/bin/tables.txt. Ctrl-C stops both.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$here/bin"
gcc -shared -fPIC -o "$here/bin/ptyshim.so" "$here/ptyshim.c" -ldl
dotnet build "$here/register" -o "$here/bin/register" >/dev/null
socat pty,raw,echo=0,link=/tmp/sybedor-ecr pty,raw,echo=0,link=/tmp/sybedor-ecr-register &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
while [ ! -e /tmp/sybedor-ecr-register ]; do sleep 0.1; done
[ $# -gt 0 ] || set -- --tables "$here/bin/tables.txt"
echo "Stand-in register on /tmp/sybedor-ecr"
dotnet "$here/bin/register/SybedorRegister.dll" --port /tmp/sybedor-ecr-register "$@"
