#!/bin/sh
# Stand-in for the game exe that GameManager.StartGame starts: it writes the arguments it got
# to game_args.txt beside itself and exits.
echo "$@" > "$(dirname "$0")/game_args.txt"
