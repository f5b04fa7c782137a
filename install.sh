#!/usr/bin/env bash
# Installs what the project needs on a Debian machine (run as root).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete traceroute iputils-ping dnsutils curl openssl make gcc >/dev/null
# Runtime folders of the agent API, and its network settings file (kept if already there).
mkdir -p /opt/mivoria/bin /var/meldalor/hawk/syntheticnode/apisvc/pending /var/meldalor/hawk/syntheticnode/apisvc/test_results /var/meldalor/registry
[ -f /var/meldalor/hawk/syntheticnode/network_settings.json ] || cp "$here/MivoRia.Hawk.Agent.Service.Api/network_settings.json" /var/meldalor/hawk/syntheticnode/network_settings.json
# The tester the API launches.
install -m 0755 "$here/stubs/snsvctest/snsvctest.sh" /opt/mivoria/bin/snsvctest.exe
