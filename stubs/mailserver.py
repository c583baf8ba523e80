"""Stand-in for a professional mail server: IMAP4 over TLS and SMTP over TLS (implicit TLS) on 127.0.0.1, for tests and trials.
Holds the mailbox in a folder: every .eml file put in FOLDER is a message of the mailbox (whatever folder is selected);
what is sent by SMTP is stored in FOLDER/sent/. Checks the one user and password it is started with. The certificate is
self-signed (stubs/tlscert.py, in FOLDER/tls/); make clients trust it with SSL_CERT_FILE. Only the commands that Python's
imaplib and smtplib send for app/mailbox.py: CAPABILITY, LOGIN, SELECT, UID SEARCH, UID FETCH (RFC822), LOGOUT, NOOP;
EHLO/HELO, AUTH PLAIN, MAIL, RCPT, DATA, RSET, NOOP, QUIT.
Start: python3 stubs/mailserver.py --folder F --imap-port N --smtp-port M --user U --password P   (port 0: a free port)
It prints one ready line: "ready imap=PORT smtp=PORT cert=PATH"."""
import argparse, base64, datetime, glob, os, re, socketserver, sys, threading

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tlscert

PARSER = argparse.ArgumentParser()
for k in ("--folder", "--user", "--password"):
    PARSER.add_argument(k, required=True)
PARSER.add_argument("--imap-port", type=int, default=0)
PARSER.add_argument("--smtp-port", type=int, default=0)
ARGS = PARSER.parse_args()
CTX, CERT = tlscert.make(os.path.join(ARGS.folder, "tls"))
UIDS, LOCK = {}, threading.Lock()


def messages():
    """{uid: path} of the folder's .eml files; a file gets the next UID when first seen."""
    with LOCK:
        for path in sorted(glob.glob(os.path.join(ARGS.folder, "*.eml"))):
            UIDS.setdefault(path, len(UIDS) + 1)
        return {u: p for p, u in UIDS.items() if os.path.exists(p)}


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True

    def get_request(self):
        s, addr = self.socket.accept()
        return CTX.wrap_socket(s, server_side=True), addr


class Imap(socketserver.StreamRequestHandler):
    def say(self, line):
        self.wfile.write(line if isinstance(line, bytes) else (line + "\r\n").encode("utf-8"))

    def handle(self):
        self.say("* OK stub IMAP4rev1 ready")
        logged = selected = False
        for line in self.rfile:
            tag, cmd, *rest = line.decode("utf-8").rstrip("\r\n").split(" ", 2) + [""]
            cmd, args = cmd.upper(), [a or b for a, b in re.findall(r'"((?:[^"\\]|\\.)*)"|(\S+)', rest[0])]
            args = [re.sub(r"\\(.)", r"\1", a) for a in args]
            if cmd == "UID" and args:
                cmd, args = "UID " + args[0].upper(), args[1:]
            if cmd == "CAPABILITY":
                self.say("* CAPABILITY IMAP4rev1 AUTH=PLAIN")
            elif cmd == "NOOP":
                pass
            elif cmd == "LOGOUT":
                self.say("* BYE")
                self.say(tag + " OK LOGOUT completed")
                return
            elif cmd == "LOGIN":
                logged = args == [ARGS.user, ARGS.password]
                if not logged:
                    self.say(tag + " NO [AUTHENTICATIONFAILED] Invalid credentials")
                    continue
            elif not logged:
                self.say(tag + " BAD Not authenticated")
                continue
            elif cmd in ("SELECT", "EXAMINE"):
                selected = True
                self.say("* %d EXISTS" % len(messages()))
                self.say("* 0 RECENT")
                self.say("* OK [UIDVALIDITY 1] UIDs valid")
                self.say("%s OK [%s] %s completed" % (tag, "READ-WRITE" if cmd == "SELECT" else "READ-ONLY", cmd))
                continue
            elif not selected:
                self.say(tag + " BAD No mailbox selected")
                continue
            elif cmd == "UID SEARCH":
                self.say("* SEARCH " + " ".join(map(str, sorted(messages()))))
            elif cmd == "UID FETCH" and args and args[0].isdigit():
                box = messages()
                uids = sorted(box)
                if int(args[0]) in box:
                    with open(box[int(args[0])], "rb") as f:
                        raw = f.read()
                    self.say(("* %d FETCH (UID %s RFC822 {%d}\r\n" % (uids.index(int(args[0])) + 1, args[0], len(raw))).encode() + raw + b")\r\n")
            else:
                self.say(tag + " BAD Unsupported command")
                continue
            self.say("%s OK %s completed" % (tag, cmd))


class Smtp(socketserver.StreamRequestHandler):
    def say(self, line):
        self.wfile.write((line + "\r\n").encode("utf-8"))

    def handle(self):
        self.say("220 127.0.0.1 stub ESMTP ready")
        logged, sender, rcpt = False, None, []
        for line in self.rfile:
            words = line.decode("utf-8").rstrip("\r\n").split(" ")
            cmd = words[0].upper()
            if cmd == "EHLO":
                self.say("250-127.0.0.1")
                self.say("250 AUTH PLAIN")
            elif cmd == "HELO":
                self.say("250 127.0.0.1")
            elif cmd in ("NOOP", "RSET"):
                sender, rcpt = (None, []) if cmd == "RSET" else (sender, rcpt)
                self.say("250 OK")
            elif cmd == "QUIT":
                self.say("221 Bye")
                return
            elif cmd == "AUTH" and len(words) > 1 and words[1].upper() == "PLAIN":
                if len(words) > 2:
                    token = words[2]
                else:
                    self.say("334 ")
                    token = self.rfile.readline().decode().strip()
                try:
                    logged = base64.b64decode(token).split(b"\0")[1:] == [ARGS.user.encode(), ARGS.password.encode()]
                except ValueError:
                    logged = False
                self.say("235 Authentication successful" if logged else "535 Authentication failed")
            elif not logged:
                self.say("530 Authentication required")
            elif cmd == "MAIL":
                sender, rcpt = line.decode().split(":", 1)[1].strip(), []
                self.say("250 OK")
            elif cmd == "RCPT":
                rcpt.append(line.decode().split(":", 1)[1].strip())
                self.say("250 OK")
            elif cmd == "DATA" and sender and rcpt:
                self.say("354 End data with <CR><LF>.<CR><LF>")
                data = []
                for d in self.rfile:
                    if d in (b".\r\n", b".\n"):
                        break
                    data.append(d[1:] if d.startswith(b"..") else d)
                os.makedirs(os.path.join(ARGS.folder, "sent"), exist_ok=True)
                name = os.path.join(ARGS.folder, "sent", datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f") + ".eml")
                with open(name, "wb") as f:
                    f.write(b"".join(data))
                sender, rcpt = None, []
                self.say("250 OK stored " + os.path.basename(name))
            else:
                self.say("503 Bad sequence of commands" if cmd in ("DATA", "RCPT") else "502 Command not implemented")


servers = [Server(("127.0.0.1", ARGS.imap_port), Imap), Server(("127.0.0.1", ARGS.smtp_port), Smtp)]
for s in servers:
    threading.Thread(target=s.serve_forever, daemon=True).start()
print("ready imap=%d smtp=%d cert=%s" % (servers[0].server_address[1], servers[1].server_address[1], CERT), flush=True)
threading.Event().wait()
