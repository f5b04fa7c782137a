#!/bin/bash
# Stand-in for the agent's tester snsvctest.exe: runs one test with Debian's tools and posts its result to the API.
# Mono starts the tester with SIGPIPE ignored, and its tools would inherit that: the tester runs
# once more with SIGPIPE restored, so that a tool whose reader is gone ends.
[ -n "$SNSVCTEST_SIGPIPE" ] || exec env --default-signal=PIPE SNSVCTEST_SIGPIPE=1 "$BASH" "$0" "$@"
monitor= url= api_url= attempts=4 dns_server= proxy_host= proxy_port=
while [ $# -gt 0 ]; do
  case "$1" in
    -monitor=*) monitor=${1#*=} ;;
    -url=*) url=${1#*=} ;;
    -api_url=*) api_url=${1#*=} ;;
    -ping_attempts=*) attempts=${1#*=} ;;
    -post_data=*) dns_server=${1#*=} ;;
    -CommonHttpProxyServerHost=*) proxy_host=${1#*=} ;;
    -CommonHttpProxyServerHostPort=*) proxy_port=${1#*=} ;;
  esac
  shift
done

# The URL's scheme, host (without IPv6 brackets) and port; a bare host name is a URL too.
scheme=; rest=$url
case "$url" in *://*) scheme=${url%%://*}; rest=${url#*://} ;; esac
authority=${rest%%/*}
case "$authority" in
  \[*) host=${authority#[}; host=${host%%]*}; port=${authority##*]:}; [ "$port" = "$authority" ] && port= ;;
  *:*) host=${authority%%:*}; port=${authority##*:} ;;
  *) host=$authority; port= ;;
esac
if [ -z "$port" ]; then
  case "$scheme" in https) port=443 ;; *) port=80 ;; esac
fi

connect() {  # tries a TCP (or UDP) connection attempts times and reports each
  local protocol=tcp i start end
  [ "$scheme" = udp ] && protocol=udp
  for i in $(seq 1 "$attempts"); do
    start=$(date +%s%N)
    if timeout 5 bash -c "exec 3<>/dev/$protocol/$host/$port" 2>/dev/null; then
      end=$(date +%s%N)
      echo "Connected to $host:$port ($protocol) in $(( (end - start) / 1000 )) us"
    else
      echo "Failed to connect to $host:$port ($protocol)"
      return 1
    fi
  done
}

# The tool's output is read through a pipe, and exec makes the tool the only child: once the
# tester is killed, the tool ends at its next write, and no tester is left behind.
output=$(case "$monitor" in
  2)  if [ -n "$proxy_host" ]; then exec curl -sS -i -m 30 -x "$proxy_host:$proxy_port" "$url" 2>&1
      else exec curl -sS -i -m 30 "$url" 2>&1; fi ;;
  8)  exec ping -n -c "$attempts" -W 2 "$host" 2>&1 ;;
  9)  exec traceroute -I -w 2 "$host" 2>&1 ;;
  10) exec dig +trace "$host" 2>&1 ;;
  11) connect 2>&1 ;;
  13) exec dig "@$dns_server" "$host" 2>&1 ;;
  14) exec traceroute -w 2 "$host" 2>&1 ;;
  29) exec traceroute -T -p "$port" -w 2 "$host" 2>&1 ;;
  *)  echo "unknown monitor $monitor"; false ;;
esac)
exit_code=$?

json() {  # the text as a JSON string
  printf '%s' "$1" | tr -d '\000-\010\013\014\016-\037' | sed -e 's/\\/\\\\/g' -e 's/"/\\"/g' -e 's/\t/\\t/g' -e 's/\r/\\r/g' \
    | awk 'BEGIN { ORS = "" } NR > 1 { print "\\n" } { print }'
}

body="{\"monitor\":${monitor:-0},\"url\":\"$(json "$url")\",\"exit_code\":$exit_code,\"output\":\"$(json "$output")\"}"
[ -n "$api_url" ] && curl -sS -m 30 -X POST -H 'Content-Type: application/json' --data-binary "$body" "$api_url" >/dev/null
echo "$body"
exit $exit_code
