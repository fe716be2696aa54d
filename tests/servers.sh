#!/usr/bin/env bash
# The mail servers the tests (and a manual run of the app) talk to, on loopback only:
#   Dovecot IMAP 10143, POP3 10110 and SMTP submission 10587, no TLS, users in DIR/users (password "secret");
#   submission relays to postfix's smtp-sink on 10026, which writes every message it is sent into DIR/sink.
# Usage: tests/servers.sh start|stop [DIR]   (DIR defaults to /tmp/threadweaver-servers)
set -euo pipefail
dir=$(realpath -m "${2:-/tmp/threadweaver-servers}")
case "${1:-}" in
start)
  mkdir -p "$dir/run" "$dir/state" "$dir/mail" "$dir/sink"
  chmod 755 "$dir"
  for u in me ann imap pop pop2 send app edit reply compose bg; do echo "$u@example.test:{PLAIN}secret"; done > "$dir/users"
  cat > "$dir/dovecot.conf" <<CONF
protocols = imap pop3 submission
listen = 127.0.0.1
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:$dir/mail/%u
mail_uid = dovecot
mail_gid = dovecot
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $dir/users
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$dir/mail/%u
}
namespace inbox {
  inbox = yes
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
}
service submission-login {
  inet_listener submission {
    port = 10587
  }
}
pop3_uidl_format = %08Xu%08Xv
hostname = localhost
submission_relay_host = 127.0.0.1
submission_relay_port = 10026
submission_relay_trusted = yes
CONF
  chown -R dovecot:dovecot "$dir/mail"
  smtp-sink -u root -d "$dir/sink/%M." 127.0.0.1:10026 10 < /dev/null > "$dir/sink.log" 2>&1 &
  echo $! > "$dir/sink.pid"
  dovecot -c "$dir/dovecot.conf" < /dev/null > /dev/null 2>&1
  for port in 10143 10110 10587 10026; do
    for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
  done
  ;;
stop)
  [ -f "$dir/run/master.pid" ] && kill "$(cat "$dir/run/master.pid")" 2>/dev/null || true
  [ -f "$dir/sink.pid" ] && kill "$(cat "$dir/sink.pid")" 2>/dev/null || true
  ;;
*) echo "usage: $0 start|stop [DIR]" >&2; exit 2 ;;
esac
