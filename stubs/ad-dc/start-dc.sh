#!/usr/bin/env bash
# Stand-in for Active Directory: Debian's Samba AD DC, provisioned as a fresh domain AD.LOCAL in the
# folder given as $1, seeded with the objects the agent scans, and started on loopback with LDAP on
# 389 and LDAPS on 636 (a certificate for localhost that Mono is made to trust).
# Prints the process id of Samba's process group at once, before the ports open; stop it with:
# kill -- -PID
set -euo pipefail

dir=$1
here=$(cd "$(dirname "$0")" && pwd)
admin_pass='Adm1n-Passw0rd!'
svc_pass='Svc-Migrati0n!'

rm -rf "$dir"
mkdir -p "$dir"
samba-tool domain provision --realm=AD.LOCAL --domain=AD --server-role=dc --dns-backend=NONE \
  --targetdir="$dir" --host-name=dc01 --adminpass="$admin_pass" \
  --option="interfaces=lo" --option="bind interfaces only=yes" > "$dir/provision.log" 2>&1

# The certificate is made once and kept beside this script, so Mono's trust store gets one entry.
# Its subject is unique: Mono's store finds a certificate by the hash of its subject alone.
tls="$here/tls"
if [ ! -f "$tls/cert.pem" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/OU=$(openssl rand -hex 8)/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$tls/key.pem" -out "$tls/cert.pem" 2> /dev/null
  chmod 600 "$tls/key.pem"
fi
cert-sync --user "$tls/cert.pem" > /dev/null

# Simple binds on 389 are allowed by AD; Samba refuses them without the first line. The rest is LDAPS.
sed -i "/^\[global\]/a\\
\tldap server require strong auth = no\\
\ttls enabled = yes\\
\ttls keyfile = $tls/key.pem\\
\ttls certfile = $tls/cert.pem\\
\ttls cafile = $tls/cert.pem" "$dir/etc/smb.conf"

tool() { samba-tool "$@" -H "$dir/private/sam.ldb" -s "$dir/etc/smb.conf" > /dev/null; }
tool user add svc-migration "$svc_pass"
tool ou add OU=Sales
tool ou add OU=Engineering
tool ou add OU=Backend,OU=Engineering
tool user add alice 'Alice-Passw0rd!' --userou=OU=Sales --mail-address=alice@ad.local
tool user add bob 'Bob-Passw0rd!' --userou=OU=Sales --mail-address=bob@ad.local
tool user disable bob
tool user add carol 'Carol-Passw0rd!' --userou=OU=Backend,OU=Engineering --mail-address=carol@ad.local
tool group add Sales-Team --groupou=OU=Sales
tool computer add WS01 --computerou=OU=Sales
tool computer add SRV01 --computerou=OU=Backend,OU=Engineering

setsid samba -s "$dir/etc/smb.conf" -F --no-process-group > "$dir/samba.log" 2>&1 < /dev/null &
echo $!
