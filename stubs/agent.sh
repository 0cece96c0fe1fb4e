#!/bin/sh
# Stand-in for the agent's own programs (init.exe, cli-2.0.exe, env.exe, core.exe), which talk to
# Active Directory and the VALRIVIA server and are not rebuilt here. It sends nothing anywhere and
# prints nothing: it appends its file name and its arguments to the file calls in its working folder.
echo "$(basename "$0")" "$@" >> calls
