#!/bin/sh
# Stand-in for the game build's launcher: starts the stand-in game with a copy of the Mono runtime
# named game_win64_bankrelease, the process name that FrameDumper looks for and kills. Like a batch
# file, it runs the game as its own child and waits for it.
dir=$(dirname "$0")
"$dir/game_win64_bankrelease" "$dir/Game.exe"
