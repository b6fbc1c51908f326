#!/usr/bin/env bash
# Sets up this machine for the launcher and its stand-ins, and may run again at any time:
# installs what is missing (Debian packages), seeds the machine GUID that Windows keeps in
# HKLM\SOFTWARE\Microsoft\Cryptography into Mono's registry from /etc/machine-id, makes the
# certificates and trusts their CA, and (re)starts the stand-ins: the account API on 127.0.0.1:8443,
# and the game host at 10.77.0.2 in the network namespace gamehost (host side 10.77.0.1, over veth).
# Certificates, process ids, logs and the ban list stay in $STATE, outside git.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
STATE=${TORRITEC_STUB_STATE:-/var/tmp/torritec-stubs}
ACCOUNT=player@example.test:launcher-pass-1

need=()
for package in mono-devel ca-certificates-mono openssl python3 python3-cryptography iproute2; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q 'ok installed' || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# Mono keeps HKLM for root as one values.xml a key under /etc/mono/registry.
guid_dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if ! grep -qs 'name="MachineGuid"' "$guid_dir/values.xml"; then
  id=$(tr -d '\n' < /etc/machine-id)
  mkdir -p "$guid_dir"
  printf '<values>\n<value name="MachineGuid"\ntype="string">%s-%s-%s-%s-%s</value>\n</values>\n' \
    "${id:0:8}" "${id:8:4}" "${id:12:4}" "${id:16:4}" "${id:20:12}" > "$guid_dir/values.xml"
fi

mkdir -p "$STATE"
touch "$STATE/ban-list"
# One CA signs every stand-in's certificate; Mono trusts it through the user's store.
if [ ! -f "$STATE/ca.pem" ]; then
  openssl req -x509 -new -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TorriTec stand-in CA" \
    -addext basicConstraints=critical,CA:TRUE -keyout "$STATE/ca.key" -out "$STATE/ca.pem" 2>/dev/null
fi
cert-sync --quiet --user "$STATE/ca.pem" >/dev/null
certificate() { # name, subjectAltName
  [ -f "$STATE/$1.pem" ] && return
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=$1" -keyout "$STATE/$1.key" -out "$STATE/$1.csr" 2>/dev/null
  openssl x509 -req -in "$STATE/$1.csr" -CA "$STATE/ca.pem" -CAkey "$STATE/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$2") -out "$STATE/$1.pem" 2>/dev/null
}
certificate api DNS:localhost,IP:127.0.0.1
certificate game DNS:g0.game.test,DNS:g1.game.test,DNS:g2.game.test,DNS:g3.game.test,DNS:g4.game.test,DNS:gate.game.test

ip netns list | grep -qw gamehost || ip netns add gamehost
if ! ip link show veth-game >/dev/null 2>&1; then
  ip link add veth-game type veth peer name veth-gamehost
  ip link set veth-gamehost netns gamehost
  ip addr add 10.77.0.1/24 dev veth-game
  ip link set veth-game up
  ip netns exec gamehost ip addr add 10.77.0.2/24 dev veth-gamehost
  ip netns exec gamehost ip link set veth-gamehost up
  ip netns exec gamehost ip link set lo up
fi

# Stops the stand-in a pid file names, then starts it again in the background.
restart() { # name, command...
  local name=$1; shift
  if [ -f "$STATE/$name.pid" ]; then
    kill "$(cat "$STATE/$name.pid")" 2>/dev/null || true
    while kill -0 "$(cat "$STATE/$name.pid")" 2>/dev/null; do sleep 0.1; done
  fi
  nohup "$@" >"$STATE/$name.log" 2>&1 &
  echo $! >"$STATE/$name.pid"
}
wait_port() { # host, port
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null && return; sleep 0.1; done
  echo "hosts.sh: nothing listens on $1:$2" >&2; exit 1
}
restart api /usr/bin/python3 "$here/account_api.py" --listen 127.0.0.1:8443 --origin https://localhost:8443/ \
  --cert "$STATE/api.pem" --key "$STATE/api.key" --ban-list "$STATE/ban-list" --account "$ACCOUNT"
wait_port 127.0.0.1 8443
restart game ip netns exec gamehost /usr/bin/python3 "$here/game_host.py" --host 10.77.0.2 \
  --cert "$STATE/game.pem" --key "$STATE/game.key"
wait_port 10.77.0.2 7000
