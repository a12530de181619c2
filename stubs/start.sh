#!/usr/bin/env bash
# Starts the chat server stand-in, then Lighthouse.exe against it (under xvfb-run where there is
# no display). The stand-in keeps the terminal: type "join ROOM NAME", "say ROOM NAME TEXT" or
# "leave ROOM NAME" to act as another person in the room. Lighthouse's own log goes to
# bin/Debug/lighthouse.log. Ctrl-C stops both.
set -eu
cd "$(dirname "$0")/../bin/Debug"
export MONO_IOMAP=all
run=""
[ -n "${DISPLAY:-}" ] || run="xvfb-run -a"
trap 'kill 0' EXIT
( sleep 2; $run mono Lighthouse.exe > lighthouse.log 2>&1 ) &
mono ChatServer.exe 5190 5191
