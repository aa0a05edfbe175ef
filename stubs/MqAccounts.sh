#!/bin/sh
# Stand-in for the XML import tool (a host program that isn't here): prints its arguments and
# appends them, one call a line, to import-tool.log beside itself.
echo "XML import tool stand-in: $*"
echo "$*" >> "$(dirname "$0")/import-tool.log"
