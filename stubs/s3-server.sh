#!/usr/bin/env bash
# Stand-in for Amazon S3: starts moto_server (the Python package moto, a working S3 server with
# versioning and delete markers) on 127.0.0.1 at the port given as the first argument.
# Usage: stubs/s3-server.sh PORT
set -euo pipefail
port="${1:?usage: stubs/s3-server.sh PORT}"
if [ ! -d /usr/lib/python3/dist-packages/flask_cors ]; then
	if [ "$(id -u)" = 0 ]; then sudo=; else sudo=sudo; fi
	$sudo apt-get update -qq >&2
	DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq python3-flask-cors >&2
fi
# Only flask_cors from Debian: its whole dist-packages folder would shadow the image's Flask.
pydir="${TMPDIR:-/tmp}/s3undelete-flask-cors"
mkdir -p "$pydir"
ln -sfn /usr/lib/python3/dist-packages/flask_cors "$pydir/flask_cors"
export PYTHONPATH="$pydir${PYTHONPATH:+:$PYTHONPATH}"
exec moto_server -H 127.0.0.1 -p "$port"
