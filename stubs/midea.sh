#!/usr/bin/env bash
# MIDEA stand-in: serves stubs/midea/ (one file per part number) read-only over HTTP on 127.0.0.1:PORT with Debian's rclone.
# Usage: stubs/midea.sh [PORT]   (default port 8081)
exec rclone serve http "$(dirname "$0")/midea" --addr "127.0.0.1:${1:-8081}" --read-only
