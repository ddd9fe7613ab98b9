#!/bin/sh
# A stand-in for the Dorratix licence server, used on Linux/Mono: stops what start.sh started and
# removes the LicenceServerUrl policy value (and the policy key, when start.sh created it and it
# is empty again).
set -eu
state=${LICENCE_STUB_DIR:-/tmp/welvevo-licence-server}
if [ -f "$state/pid" ]; then
    kill "$(cat "$state/pid")" 2>/dev/null || true
    rm -f "$state/pid"
fi
# Mono no longer trusts the certificate: its two stores name the file by subject hash and by key id.
if [ -f "$state/cert.pem" ]; then
    store=${XDG_CONFIG_HOME:-$HOME/.config}/.mono
    rm -f "$store/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$state/cert.pem").0"
    openssl x509 -outform der -in "$state/cert.pem" -out "$state/cert.der"
    for f in "$store"/certs/Trust/*.cer; do
        if cmp -s "$f" "$state/cert.der"; then rm -f "$f"; fi
    done
    rm -f "$state/cert.pem" "$state/cert.der" "$state/key.pem"
fi
out=$(MARK="$state/created-policy-key" csharp -e '
var policy = @"SOFTWARE\Policies\Dorratix\WelveVo";
using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(policy, true))
{
    if (k != null) k.DeleteValue("LicenceServerUrl", false);
    if (k != null && System.IO.File.Exists(Environment.GetEnvironmentVariable("MARK")) && k.ValueCount == 0 && k.SubKeyCount == 0)
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(policy, false);
}
Console.WriteLine("registry-ok");
' 2>&1)
case "$out" in *registry-ok*) ;; *) echo "$out" >&2; exit 1 ;; esac
rm -f "$state/created-policy-key"
