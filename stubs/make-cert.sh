#!/usr/bin/env bash
# Stand-in for the user's USB token: a self-signed signing certificate whose subject holds
# UID=MST:<the company's tax code from Server/seed.json>, put with its private key into Mono's
# CurrentUser "My" store (certmgr). Made once; running again only puts it into the store again.
set -euo pipefail
dir="$HOME/.local/share/sellersign-token"
pfx="$dir/token.pfx"
if [ ! -f "$pfx" ]; then
  mkdir -p "$dir"
  taxcode=$(grep -o '"taxcode": *"[^"]*"' "$(cd "$(dirname "$0")" && pwd)/Server/seed.json" | head -n 1 | sed 's/.*"\([^"]*\)"$/\1/')
  cd "$dir"
  touch index.txt
  printf '[ca]\ndefault_ca=token\n[token]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\ndefault_md=sha256\npolicy=any\n[any]\ncommonName=supplied\nuserId=optional\n' > ca.cnf
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=Cong ty TNHH Mau/UID=MST:$taxcode" -keyout key.pem -out token.csr 2>/dev/null
  openssl ca -batch -config ca.cnf -selfsign -keyfile key.pem -in token.csr -out cert.pem -notext -create_serial \
    -startdate "$(date -u -d '-30 days' +%Y%m%d000000Z)" -enddate "$(date -u -d '+5 years' +%Y%m%d000000Z)" 2>/dev/null
  cd - >/dev/null
  openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/key.pem" -out "$pfx" -passout pass:token \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
certmgr -add -c -p token My "$pfx" >/dev/null
certmgr -importKey -c -p token My "$pfx" >/dev/null
echo "certificate in CurrentUser/My: $(openssl x509 -in "$dir/cert.pem" -noout -subject -serial)"
