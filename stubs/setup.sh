#!/usr/bin/env bash
# 替身的准备（stand-in setup）：为 relay.example、account-server.example 与 localhost 生成自签名证书
# （运行时生成，不入库），用 cert-sync 放进 Mono 的机器证书库（需 root），并在 hosts 里把这两个名字指向本机。
set -e
dir=$(cd "$(dirname "$0")" && pwd)
certs="$dir/certs"
if [ ! -f "$certs/server.pfx" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=relay.example" \
    -addext "subjectAltName=DNS:relay.example,DNS:account-server.example,DNS:localhost" \
    -keyout "$certs/server.key" -out "$certs/server.crt" 2>/dev/null
  # Mono 只读得懂 -legacy 导出的 PFX
  openssl pkcs12 -export -legacy -in "$certs/server.crt" -inkey "$certs/server.key" -out "$certs/server.pfx" -passout pass:
fi
cert-sync --quiet "$certs/server.crt"
grep -q "relay.example" /etc/hosts || echo "127.0.0.1 relay.example account-server.example" >> /etc/hosts
