#!/usr/bin/env bash
# Sets up this machine for the launcher and its stand-ins, and may run again at any time:
# installs what is missing (Debian packages) and seeds the machine GUID that Windows keeps in
# HKLM\SOFTWARE\Microsoft\Cryptography into Mono's registry, from /etc/machine-id.
set -euo pipefail

need=()
for package in mono-devel ca-certificates-mono; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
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
