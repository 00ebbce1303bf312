-- A local Prosody (Debian package "prosody") for the program's XMPP accounts; see the README.
-- Host "localhost", in-band registration, SASL PLAIN only over TLS (self-signed certificate),
-- direct TLS on 5223, BOSH at http://localhost:5280/ . Data, certificate and pid live under /tmp/sj-prosody.
run_as_root = true -- lets it start in a root shell (containers); harmless otherwise
pidfile = "/tmp/sj-prosody/prosody.pid"
data_path = "/tmp/sj-prosody/data"
log = { info = "*console" }

modules_enabled = { "roster", "saslauth", "tls", "register", "vcard", "bosh" }
modules_disabled = { "s2s" }

authentication = "internal_plain"
c2s_require_encryption = true
allow_registration = true
min_seconds_between_registrations = 0
consider_bosh_secure = true

c2s_ports = { 5222 }
c2s_interfaces = { "127.0.0.1" }
c2s_direct_tls_ports = { 5223 }
c2s_direct_tls_interfaces = { "127.0.0.1" }
http_ports = { 5280 }
http_interfaces = { "127.0.0.1" }
https_ports = { }
http_paths = { bosh = "/" }

certificates = "/tmp/sj-prosody"
ssl = {
	key = "/tmp/sj-prosody/localhost.key";
	certificate = "/tmp/sj-prosody/localhost.crt";
}

VirtualHost "localhost"
