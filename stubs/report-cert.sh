#!/usr/bin/env bash
# Makes the self-signed certificate the HTTPS stand-ins (report, ics) serve on loopback, for
# 127.0.0.1 and localhost, and the trust bundle that makes the program accept it:
#   stubs/report-cert.sh [DIR]   (default: $XDG_RUNTIME_DIR or /tmp, folder brinezo-cert)
# Leaves DIR/cert.pem, DIR/key.pem and DIR/trust.pem (the system's CAs plus this certificate),
# then prints how to trust it: .NET on Linux reads the trusted roots from OpenSSL's SSL_CERT_FILE,
# so setting it for the program's process needs no root. With root, the system-wide way is to copy
# cert.pem to /usr/local/share/ca-certificates/brinezo-standin.crt and run update-ca-certificates.
set -euo pipefail
dir="${1:-${XDG_RUNTIME_DIR:-/tmp}/brinezo-cert}"
mkdir -p "$dir"
if [ ! -s "$dir/cert.pem" ] || ! openssl x509 -in "$dir/cert.pem" -noout -checkend 86400 >/dev/null; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=BrineZo stand-in" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
system=/etc/ssl/certs/ca-certificates.crt
{ [ -r "$system" ] && cat "$system"; cat "$dir/cert.pem"; } > "$dir/trust.pem"
echo "stand-in certificate: --cert $dir/cert.pem --key $dir/key.pem"
echo "trust it in the program's process: export SSL_CERT_FILE=$dir/trust.pem"
