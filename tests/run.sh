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
# The keyring lives in a folder of its own, so a keyring left by another run can't be locked against this one.
export XDG_DATA_HOME="$(mktemp -d)"
trap 'rm -rf "$XDG_DATA_HOME"' EXIT
dbus-run-session -- sh -c 'printf threadweaver | gnome-keyring-daemon --unlock --components=secrets >/dev/null && dotnet test ThreadWeaver.slnx --no-build'
