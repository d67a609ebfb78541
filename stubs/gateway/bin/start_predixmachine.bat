#!/bin/sh
# Stand-in for the gateway's start script: the real gateway is a host program that is not part of
# this project. It only appends its name, its arguments and its working directory to gateway.log
# in the gateway root.
echo "$(basename "$0") $* $(pwd)" >> "$(dirname "$0")/../gateway.log"
