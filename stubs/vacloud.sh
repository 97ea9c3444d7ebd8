#!/usr/bin/env bash
# VA Cloud replacement: serves FOLDER as a WebDAV server on 127.0.0.1:PORT with Debian's rclone.
# Usage: stubs/vacloud.sh FOLDER [PORT]   (default port 8080)
set -e
mkdir -p "$1"
exec rclone serve webdav "$1" --addr "127.0.0.1:${2:-8080}"
