#!/usr/bin/env bash
# 拓屏 在 Debian 上的构建、试用与测试：Mono + Xvfb，外部部分用 stubs/ 里的替身。
#   bash run.sh test    安装依赖、构建并运行全部测试
#   bash run.sh start   构建并启动 拓屏.exe（没有显示时在 Xvfb 下），服务器替身未运行时一并启动
#   bash run.sh deps    只安装依赖（需要 root）
set -e
here=$(cd "$(dirname "$0")" && pwd)

deps() {
  local pkgs="mono-complete xvfb x11-utils xdotool ffmpeg gcc libx11-dev libxres-dev libturbojpeg0-dev fonts-wqy-microhei openssl"
  local missing=$(for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
  if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
  fi
}

build() {
  dotnet build "$here/tests/Tuoping.Tests.csproj" -nologo -v q
  gcc -shared -fPIC -O2 -o "$here/stubs/user32/libuser32.so" "$here/stubs/user32/user32.c" -lX11 -lXRes
  bash "$here/stubs/setup.sh"
}

stub_env() {
  export PATH="$here/stubs:$PATH"
  export LD_LIBRARY_PATH="$here/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
  export HDC="$here/stubs/hdc"
}

display() {
  if [ -z "$DISPLAY" ]; then
    Xvfb :77 -screen 0 1280x800x24 -screen 1 1024x768x24 +xinerama -nolisten tcp &
    xvfb=$!
    trap 'kill $xvfb' EXIT
    export DISPLAY=:77
    sleep 1
  fi
}

case "${1:-start}" in
  deps) deps ;;
  test)
    deps; build; stub_env; display
    dotnet test "$here/tests/Tuoping.Tests.csproj" --no-build -nologo ;;
  start)
    deps; build; stub_env; display
    if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
      mono "$here/stubs/server/bin/Debug/net48/TuopingStub.exe" serve >"${STUB_LOG:-/tmp/tuoping-stub.log}" 2>&1 &
      sleep 1
    fi
    mono "$here/src/bin/Debug/net48/拓屏.exe" ;;
  *) echo "usage: bash run.sh [start|test|deps]" >&2; exit 2 ;;
esac
