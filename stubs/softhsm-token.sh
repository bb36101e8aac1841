#!/bin/bash
# Stand-in for the smart card and its PKCS#11 middleware (a device): makes a SoftHSM2 token in the
# folder given as $1, with its own softhsm2.conf, token "Test Card" (user PIN 1234) and, under that
# folder, the first PKCS#11 library path of SmartCardUtil linked to SoftHSM's module.
# Use: bash stubs/softhsm-token.sh DIR; then start the program in DIR with SOFTHSM2_CONF=DIR/softhsm2.conf.
set -euo pipefail
dir=$(realpath -m "$1")
rm -rf "$dir/tokens" "$dir/certs"
mkdir -p "$dir/tokens" "$dir/certs" "$dir/C:/Program Files/TrustEdgeID"
printf 'directories.tokendir = %s\nobjectstore.backend = file\n' "$dir/tokens" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
module=$(dpkg -L libsofthsm2 | grep '/libsofthsm2\.so$' | head -n 1)
ln -sfn "$module" "$dir/C:/Program Files/TrustEdgeID/netsetpkcs11_x64.dll"
softhsm2-util --init-token --free --label "Test Card" --so-pin 87654321 --pin 1234 > /dev/null
cd "$dir/certs"
p11() { pkcs11-tool --module "$module" --token-label "Test Card" --login --pin 1234 "$@" > /dev/null; }
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/O=Test CA/CN=Test Root" 2> /dev/null
# $1 name, $2 subject, $3 key usage (empty: no key usage extension)
make_cert() {
    openssl req -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2" 2> /dev/null
    echo "${3:+keyUsage = critical, $3}" > "$1.ext"
    openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile "$1.ext" -outform DER -out "$1.der" 2> /dev/null
    p11 --write-object "$1.der" --type cert --id "$4" --label "$1"
}
make_cert sign "/CN=Petar Petrovic/O=Test Firma" "digitalSignature, nonRepudiation" 01
openssl pkcs8 -topk8 -nocrypt -in sign.key -outform DER -out sign.key.der
p11 --write-object sign.key.der --type privkey --id 01 --label sign --usage-sign
make_cert encrypt "/CN=Petar Petrovic/O=Test Firma" "digitalSignature, keyEncipherment" 02
make_cert nousage "/CN=Petar Petrovic/O=Test Firma" "" 03
