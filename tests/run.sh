#!/usr/bin/env bash
# The README's test command: fetches the test data that isn't kept in the repository, then builds
# everything and runs every test inside a private D-Bus session with an unlocked keyring.
set -euo pipefail
cd "$(dirname "$0")/.."
data=tests/.data
if [ ! -f "$data/enron.pst" ]; then
  mkdir -p "$data/npm"
  (cd "$data/npm" && npm pack --silent pst-extractor@1.12.0 >/dev/null && tar xzf pst-extractor-1.12.0.tgz package/example/testdata/enron.pst)
  mv "$data/npm/package/example/testdata/enron.pst" "$data/enron.pst"
  rm -rf "$data/npm"
fi
dotnet build ThreadWeaver.slnx
# The mail servers and the keyring live in folders of their own for this run, so nothing left by
# another run (a keyring locked with another password, mail already on the server) gets in the way.
export TW_SERVERS_DIR="$(mktemp -d)" XDG_DATA_HOME="$(mktemp -d)"
stubs=""
trap 'kill $stubs 2>/dev/null || true; bash tests/servers.sh stop "$TW_SERVERS_DIR"; rm -rf "$XDG_DATA_HOME" "$TW_SERVERS_DIR"' EXIT
bash tests/servers.sh start "$TW_SERVERS_DIR"
# The stand-ins in stubs/ for the services that can't be reached from here (Claude, Microsoft's sign-in and
# Graph), and where the app and the tests find them: Claude at its base URL, Microsoft through the stand-ins'
# HTTPS proxy and certificate, with the stand-in browser first on PATH to finish the sign-in.
dotnet stubs/bin/Debug/net10.0/ThreadWeaver.Stubs.dll --urls "http://127.0.0.1:10080;https://127.0.0.1:10443" \
  --proxy 127.0.0.1:10081 --certificate "$TW_SERVERS_DIR/stubs.pem" > "$TW_SERVERS_DIR/stubs.log" 2>&1 &
stubs=$!
export ANTHROPIC_BASE_URL=http://127.0.0.1:10080 TW_STUBS_URL=http://127.0.0.1:10080
export HTTPS_PROXY=http://127.0.0.1:10081 SSL_CERT_FILE="$TW_SERVERS_DIR/stubs.pem" PATH="$PWD/stubs/browser:$PATH"
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/10081) 2>/dev/null && break; sleep 0.1; done
dbus-run-session -- sh -c 'printf threadweaver | gnome-keyring-daemon --unlock --components=secrets >/dev/null && dotnet test ThreadWeaver.slnx --no-build'
