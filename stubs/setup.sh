#!/usr/bin/env bash
# 替身的准备（stand-in setup）：为 relay.example、account-server.example 与 localhost 生成自签名证书
# （运行时生成，不入库），用 cert-sync 放进 Mono 的机器证书库（需 root），并在 hosts 里把这两个名字指向本机。
# cert-sync 让证书库与所给文件一致，且按主题名存放，所以同步系统 CA 加本证书，并让每次生成的主题名不同。
set -e
dir=$(cd "$(dirname "$0")" && pwd)
certs="$dir/certs"
if [ ! -f "$certs/server.pfx" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/O=Tuoping stub $(date +%s%N)/CN=relay.example" \
    -addext "subjectAltName=DNS:relay.example,DNS:account-server.example,DNS:localhost" \
    -keyout "$certs/server.key" -out "$certs/server.crt" 2>/dev/null
  # Mono 只读得懂 -legacy 导出的 PFX
  openssl pkcs12 -export -legacy -in "$certs/server.crt" -inkey "$certs/server.key" -out "$certs/server.pfx" -passout pass:
fi
cat /etc/ssl/certs/ca-certificates.crt "$certs/server.crt" > "$certs/bundle.crt"
cert-sync --quiet "$certs/bundle.crt"
grep -q "relay.example" /etc/hosts || echo "127.0.0.1 relay.example account-server.example" >> /etc/hosts
