#!/usr/bin/env bash
# Stands in for the help desk's mail servers, both from Debian's packages on 127.0.0.1:
# - outgoing: an SMTP server (python3-aiosmtpd, installed when missing) on port ${MAILSTANDIN_SMTP_PORT:-2525} that keeps
#   each message it takes in the Maildir ${MAILSTANDIN_DIR:-/tmp/helpdesk-mail}/smtp (new/ holds one file a message, the
#   envelope in X-MailFrom/X-RcptTo);
# - incoming: POP3 on ${MAILSTANDIN_POP3_PORT:-1110} and IMAP on ${MAILSTANDIN_IMAP_PORT:-1143} (dovecot, installed when
#   missing) with the help desk's mailbox: login helpdesk@localhost, password helpdesk, no TLS.
# Each server already listening on its port is left as it is.
set -euo pipefail
SMTP=${MAILSTANDIN_SMTP_PORT:-2525}
POP3=${MAILSTANDIN_POP3_PORT:-1110}
IMAP=${MAILSTANDIN_IMAP_PORT:-1143}
DIR=${MAILSTANDIN_DIR:-/tmp/helpdesk-mail}
listening() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
mkdir -p "$DIR"

if ! listening "$SMTP"; then
	if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
		apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd >/dev/null
	fi
	nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP" -c aiosmtpd.handlers.Mailbox "$DIR/smtp" >"$DIR/smtp.log" 2>&1 &
fi

if ! listening "$POP3" || ! listening "$IMAP"; then
	if ! command -v dovecot >/dev/null; then
		apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-pop3d dovecot-imapd >/dev/null
	fi
	mkdir -p "$DIR/dovecot" "$DIR/mailboxes"
	chown nobody:nogroup "$DIR/mailboxes"
	echo 'helpdesk@localhost:{PLAIN}helpdesk' >"$DIR/dovecot/users"
	cat >"$DIR/dovecot/dovecot.conf" <<-EOF
		base_dir = $DIR/dovecot/run
		state_dir = $DIR/dovecot/state
		log_path = $DIR/dovecot.log
		protocols = pop3 imap
		listen = 127.0.0.1
		ssl = no
		disable_plaintext_auth = no
		auth_mechanisms = plain login
		mail_location = maildir:$DIR/mailboxes/%u
		pop3_uidl_format = %08Xu%08Xv
		passdb {
		  driver = passwd-file
		  args = $DIR/dovecot/users
		}
		userdb {
		  driver = static
		  args = uid=nobody gid=nogroup home=$DIR/mailboxes/%u
		}
		service imap-login {
		  inet_listener imap {
		    port = $IMAP
		  }
		  inet_listener imaps {
		    port = 0
		  }
		}
		service pop3-login {
		  inet_listener pop3 {
		    port = $POP3
		  }
		  inet_listener pop3s {
		    port = 0
		  }
		}
	EOF
	dovecot -c "$DIR/dovecot/dovecot.conf" </dev/null >>"$DIR/dovecot.log" 2>&1
fi

for i in $(seq 30); do
	if listening "$SMTP" && listening "$POP3" && listening "$IMAP"; then
		echo "Mail stand-ins on 127.0.0.1: SMTP $SMTP (kept in $DIR/smtp), POP3 $POP3 and IMAP $IMAP (helpdesk@localhost / helpdesk)"
		exit 0
	fi
	sleep 1
done
cat "$DIR/smtp.log" "$DIR/dovecot.log" 2>/dev/null; exit 1
