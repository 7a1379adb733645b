#!/usr/bin/env python3
"""Stand-in for the Cylavex payment host, which can't be had here: a small working replacement
that lets the client's jobs run against this machine. Standard library only; all state is kept
in memory and lost when it stops.

    python3 stubs/cylavex_host.py PORT USERNAME PASSWORD

Listens on 127.0.0.1:PORT, and accepts the one merchant USERNAME with PASSWORD:
    /setup    the setup URL (cylavex -conf -r http://127.0.0.1:PORT/setup), HTTP Basic authentication
    /vt       VTURL, where the customer's browser opens the offer and gets the signed PayConfirm
    /capture  CAPTUREURL, for PayComplete (-capt) and any other <Type>Request (-exec)
Keys and signatures are in the client's format: 512-bit RSA, a public key as the hex of
30 len 02 len modulus 02 len exponent, a signature over SHA-1 of the data string as ISO-8859-1
bytes each followed by a 0 byte, in a PKCS#1 type 1 block without DigestInfo.
"""
import base64, hashlib, random, sys, uuid
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAYINITTTL = "1800"
DEFAULTS = {"LANGID": "en", "DELIVERY": "yes", "ALLOWCOLLECT": "no"}
KEY_BYTES = 64


def is_prime(n, rounds=40):
    if n % 2 == 0:
        return n == 2
    d, s = n - 1, 0
    while d % 2 == 0:
        d, s = d // 2, s + 1
    rng = random.SystemRandom()
    for _ in range(rounds):
        x = pow(rng.randrange(2, n - 1), d, n)
        if x in (1, n - 1):
            continue
        for _ in range(s - 1):
            x = pow(x, 2, n)
            if x == n - 1:
                break
        else:
            return False
    return True


def random_prime(e):
    rng = random.SystemRandom()
    while True:
        # The top two bits set make the product of two such primes exactly 512 bits long.
        candidate = rng.getrandbits(256) | (3 << 254) | 1
        if (candidate - 1) % e != 0 and is_prime(candidate):
            return candidate


def generate_key(e=65537):
    p, q = random_prime(e), random_prime(e)
    while q == p:
        q = random_prime(e)
    return p * q, e, pow(e, -1, (p - 1) * (q - 1))


def integer_field(value):
    body = value.to_bytes(max(1, (value.bit_length() + 7) // 8), "big")
    return bytes([2, len(body)]) + body


def key_blob(n, e):
    body = integer_field(n) + integer_field(e)
    return (bytes([0x30, len(body)]) + body).hex()


def read_key(blob):
    """Reads the modulus and exponent of a public key blob."""
    data = bytes.fromhex(blob)
    if data[0] != 0x30:
        raise ValueError("SEQUENCE expected")
    pos = 2 + (data[1] & 0x7F if data[1] & 0x80 else 0)
    values = []
    while pos < len(data):
        if data[pos] != 2:
            raise ValueError("INTEGER expected")
        size = data[pos + 1]
        values.append(int.from_bytes(data[pos + 2:pos + 2 + size], "big"))
        pos += 2 + size
    return values[0], values[1]


def padded_hash(data, size):
    raw = data.encode("iso-8859-1", errors="replace")
    digest = hashlib.sha1(bytes(b for c in raw for b in (c, 0))).digest()
    return b"\x00\x01" + b"\xff" * (size - 3 - len(digest)) + b"\x00" + digest


def sign(data, n, d):
    return pow(int.from_bytes(padded_hash(data, KEY_BYTES), "big"), d, n).to_bytes(KEY_BYTES, "big").hex()


def verify(data, signature, n, e):
    size = (n.bit_length() + 7) // 8
    try:
        s = int(signature, 16)
    except ValueError:
        return False
    return s < n and pow(s, e, n).to_bytes(size, "big") == padded_hash(data, size)


def idp(msgtype, **attributes):
    element = ET.Element("IDP", {"MSGTYPE": msgtype})
    for name, value in attributes.items():
        element.set(name, value)
    return ET.tostring(element, encoding="unicode")


class HostError(Exception):
    pass


class Host:
    def __init__(self, port, username, password):
        self.base = "http://127.0.0.1:%d" % port
        self.username, self.password = username, password
        self.customer_id = str(int(hashlib.sha1(username.encode()).hexdigest()[:6], 16))
        self.n, self.e, self.d = generate_key()
        self.key_id = "1-0-" + hashlib.sha1(self.n.to_bytes(KEY_BYTES, "big")).hexdigest()[:32]
        self.merchant_keys = {}
        self.reservations = {}

    def authorized(self, header):
        expected = base64.b64encode(("%s:%s" % (self.username, self.password)).encode()).decode()
        return header == "Basic " + expected

    def signed_message(self, params):
        """The IDP attributes of DATA, once SIGNATURE matches the merchant key named by KEYID."""
        data, signature = params.get("DATA", [""])[0], params.get("SIGNATURE", [""])[0]
        message = ET.fromstring(data).attrib
        key = self.merchant_keys.get(message.get("KEYID", ""))
        if key is None:
            raise HostError("unknown KEYID '%s'" % message.get("KEYID", ""))
        if not verify(data, signature, *key):
            raise HostError("signature verification failed")
        return message

    def setup(self, params):
        message = ET.fromstring(params.get("DATA", [""])[0]).attrib
        msgtype = message.get("MSGTYPE", "")
        if msgtype == "SetupRequest":
            return idp("SetupResponse", VERSION=str(int(message.get("VERSION") or "0") + 1),
                       VTURL=self.base + "/vt", CAPTUREURL=self.base + "/capture",
                       VTAUTOURL=self.base + "/setup", VTKEYID=self.key_id,
                       CUSTOMERID=self.customer_id, PAYINITTTL=PAYINITTTL)
        if msgtype == "LoadDefaultsRequest":
            return idp("LoadDefaultsResponse", ISVALID="yes", **DEFAULTS)
        if msgtype == "KeyQueryRequest":
            if message.get("KEYID") != self.key_id:
                raise HostError("unknown KEYID '%s'" % message.get("KEYID", ""))
            return idp("KeyQueryResponse", KEYID=self.key_id, KEYBLOB=key_blob(self.n, self.e))
        if msgtype == "KeyExportRequest":
            self.merchant_keys[message["KEYID"]] = read_key(message["KEYBLOB"])
            return idp("KeyExportResponse", KEYID=message["KEYID"])
        raise HostError("unknown message type '%s'" % msgtype)

    def pay_init(self, params):
        """Reserves the offer and returns the signed PayConfirm as DATA=...&SIGNATURE=..."""
        offer = self.signed_message(params)
        for name in ("AMOUNT", "CURRENCY"):
            if not offer.get(name):
                raise HostError("missing %s" % name)
        reservation = uuid.uuid4().hex[:20]
        self.reservations[reservation] = {"TOKEN": offer.get("TOKEN", ""), "STATUS": "reserved"}
        data = idp("PayConfirm", KEYID=self.key_id, ID=reservation, TOKEN=offer.get("TOKEN", ""),
                   AMOUNT=offer["AMOUNT"], CURRENCY=offer["CURRENCY"])
        query = "DATA=" + urllib.parse.quote_plus(data, encoding="iso-8859-1") + \
                "&SIGNATURE=" + sign(data, self.n, self.d)
        return offer.get("SUCCESSLINK", ""), query

    def capture(self, params):
        message = self.signed_message(params)
        msgtype = message.get("MSGTYPE", "")
        reservation = self.reservations.get(message.get("ID", ""))
        if msgtype == "PayComplete":
            if reservation is None or reservation["TOKEN"] != message.get("TOKEN"):
                raise HostError("unknown reservation ID '%s' or wrong TOKEN" % message.get("ID", ""))
            reservation["STATUS"] = "captured"
            return idp("PayConfirm", ID=message["ID"], STATUS="captured")
        if not msgtype.endswith("Request"):
            raise HostError("unknown message type '%s'" % msgtype)
        attributes = {name: value for name, value in message.items() if name != "MSGTYPE"}
        if reservation is not None:
            attributes["STATUS"] = reservation["STATUS"]
        return idp(msgtype[:-len("Request")] + "Response", **attributes)


class Handler(BaseHTTPRequestHandler):
    host = None

    def answer(self, status, body, content_type="text/xml", headers=()):
        payload = body.encode("iso-8859-1", errors="replace")
        self.send_response(status)
        self.send_header("Content-Type", content_type + "; charset=iso-8859-1")
        self.send_header("Content-Length", str(len(payload)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(payload)

    def handle_request(self, form):
        url = urllib.parse.urlsplit(self.path)
        params = urllib.parse.parse_qs(url.query, encoding="iso-8859-1")
        params.update(urllib.parse.parse_qs(form, encoding="iso-8859-1"))
        try:
            if url.path == "/setup":
                if not self.host.authorized(self.headers.get("Authorization", "")):
                    return self.answer(401, "Unauthorized", "text/plain",
                                       [("WWW-Authenticate", 'Basic realm="cylavex"')])
                return self.answer(200, self.host.setup(params))
            if url.path == "/vt":
                link, query = self.host.pay_init(params)
                if link:
                    separator = "&" if "?" in link else "?"
                    return self.answer(302, "", "text/plain", [("Location", link + separator + query)])
                return self.answer(200, query, "text/plain")
            if url.path == "/capture":
                return self.answer(200, self.host.capture(params))
            return self.answer(404, "Not found", "text/plain")
        except (HostError, ET.ParseError, KeyError, ValueError) as error:
            return self.answer(200, idp("ERROR", MESSAGE=str(error)))

    def do_GET(self):
        self.handle_request("")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.handle_request(self.rfile.read(length).decode("iso-8859-1"))


def main():
    if len(sys.argv) != 4:
        sys.exit("usage: cylavex_host.py PORT USERNAME PASSWORD")
    port = int(sys.argv[1])
    Handler.host = Host(port, sys.argv[2], sys.argv[3])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("cylavex stand-in host on %s, setup URL %s/setup" % (Handler.host.base, Handler.host.base), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
