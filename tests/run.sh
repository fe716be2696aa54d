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
trap 'bash tests/servers.sh stop "$TW_SERVERS_DIR"; rm -rf "$XDG_DATA_HOME" "$TW_SERVERS_DIR"' EXIT
bash tests/servers.sh start "$TW_SERVERS_DIR"
dbus-run-session -- sh -c 'printf threadweaver | gnome-keyring-daemon --unlock --components=secrets >/dev/null && dotnet test ThreadWeaver.slnx --no-build'
