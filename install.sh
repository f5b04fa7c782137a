#!/usr/bin/env bash
# Installs what the project needs on a Debian machine (run as root).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete traceroute iputils-ping dnsutils curl openssl make gcc >/dev/null
