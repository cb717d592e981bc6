#!/usr/bin/env bash
# E-imza token'ının stand-in'i: SoftHSM2 (Debian softhsm2) üzerinde bir test token'ı kurar.
# Token'da: test CA'nın verdiği imza sertifikası (CN=ayşe yılmaz, SERIALNUMBER=T.C. no) ile RSA
# anahtarı ve CA sertifikası, gerçek token'lardaki gibi. Sürücü: /usr/lib/softhsm/libsofthsm2.so
# Kullanım: bash stubs/make-token.sh [dizin]   (PIN 123456, SO PIN 12345678)
set -euo pipefail
dir=$(realpath -m "${1:-$HOME/.weldalio-token}")
rm -rf "$dir" && mkdir -p "$dir/tokens" && cd "$dir"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > softhsm2.conf
export SOFTHSM2_CONF=$dir/softhsm2.conf
lib=/usr/lib/softhsm/libsofthsm2.so

openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/C=TR/O=WeldaLio Test/CN=WeldaLio Test CA" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout user.key -out user.csr -utf8 \
  -subj "/C=TR/serialNumber=12345678901/CN=ayşe yılmaz" 2>/dev/null
printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\n' > ext.cnf
openssl x509 -req -in user.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 730 -extfile ext.cnf -out user.pem 2>/dev/null
openssl pkey -in user.key -pubout -outform DER -out user.pub
openssl pkcs8 -topk8 -nocrypt -in user.key -outform DER -out user.p8
openssl x509 -in user.pem -outform DER -out user.der
openssl x509 -in ca.pem -outform DER -out ca.der

softhsm2-util --init-token --free --label "WeldaLio Test Token" --pin 123456 --so-pin 12345678 >/dev/null
p11() { pkcs11-tool --module "$lib" --token-label "WeldaLio Test Token" --login --pin 123456 "$@" >/dev/null; }
p11 --write-object ca.der --type cert --id 02 --label "WeldaLio Test CA"
p11 --write-object user.p8 --type privkey --id 01 --label "imza" --usage-sign
p11 --write-object user.pub --type pubkey --id 01 --label "imza"
p11 --write-object user.der --type cert --id 01 --label "imza"
rm -f ./*.key ./*.csr ./*.p8 ./*.pub ./*.srl ext.cnf
echo "export SOFTHSM2_CONF=$dir/softhsm2.conf OTO_PKCS11_DRIVER=$lib"
