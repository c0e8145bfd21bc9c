#!/usr/bin/env bash
# Installs the Debian packages the program, its stand-ins and its tests need, where missing.
set -euo pipefail
need=""
for package in mono-complete xvfb xauth sqlite3 fonts-wqy-microhei python3 faketime; do
  dpkg -s "$package" > /dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need > /dev/null
fi
