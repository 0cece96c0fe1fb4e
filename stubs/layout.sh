#!/bin/sh
# Stand-in for the agent's installer: lays out its install tree in folder $1 as Mono sees the
# service's Windows paths. Each program is agent.sh under its literal name, backslashes and all;
# Process.Start runs the path with / for \, so those paths are links to the literal names.
# No bin\cli.exe is laid out: the service copies it from bin\cli-2.0.exe.
set -e
a='C:\Program Files\VALRIVIA\Agent\'
mkdir -p "$1/C:/Program Files/VALRIVIA/Agent/sbin" "$1/C:/Program Files/VALRIVIA/Agent/bin"
for p in 'sbin\init.exe' 'sbin\env.exe' 'sbin\core.exe' 'bin\cli-2.0.exe'; do
  cp "$(dirname "$0")/agent.sh" "$1/$a$p"
done
for p in sbin/init.exe sbin/env.exe sbin/core.exe bin/cli.exe; do
  ln -s "../../../../../$a$(echo "$p" | tr / '\\')" "$1/C:/Program Files/VALRIVIA/Agent/$p"
done
