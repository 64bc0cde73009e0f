#!/usr/bin/env bash
# Installs the Debian packages the build, the tests and the example need (Mono, Xvfb, socat, gcc).
set -eu
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v socat >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth socat gcc >/dev/null
fi
