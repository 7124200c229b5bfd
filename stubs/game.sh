#!/bin/sh
# Stand-in for the game's executable, which can't be had here: the tests copy it to
# <GamePath>/game/csgo.exe. It writes its working folder and then its arguments, one a line,
# to launch.txt beside itself, and waits until it is killed.
printf '%s\n' "$(pwd)" "$@" > "$(dirname "$0")/launch.txt"
exec sleep infinity
