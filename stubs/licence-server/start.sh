#!/bin/sh
# A stand-in for the Dorratix licence server, used on Linux/Mono: starts server.py on 127.0.0.1
# over https with a fresh self-signed certificate, makes Mono trust that certificate
# (cert-sync --user) and points the HKLM policy value LicenceServerUrl at it. Needs python3,
# openssl, cert-sync and csharp (mono-complete), and root to write HKLM. Prints the URL.
# Usage: start.sh [PORT]   (default: a free port). stop.sh undoes it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=${LICENCE_STUB_DIR:-/tmp/welvevo-licence-server}
mkdir -p "$state"
[ -f "$state/pid" ] && "$here/stop.sh"

# Mono's store keeps the first certificate of a given subject, so each fresh one gets its own.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/O=WelveVo licence stand-in $(date +%s%N)/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
cert-sync --quiet --user "$state/cert.pem"

rm -f "$state/port"
python3 "$here/server.py" "${1:-0}" "$state/cert.pem" "$state/key.pem" "$state/port" \
    </dev/null >"$state/log" 2>&1 &
echo $! >"$state/pid"
i=0
until [ -s "$state/port" ]; do
    i=$((i + 1))
    if [ $i -gt 100 ] || ! kill -0 "$(cat "$state/pid")" 2>/dev/null; then
        cat "$state/log" >&2; rm -f "$state/pid"; exit 1
    fi
    sleep 0.1
done
url="https://127.0.0.1:$(cat "$state/port")/"

# Remember whether the policy key existed, so stop.sh removes only what this script made. The
# MachineGuid stands in for the machine identity every Windows has (the server code comes from
# it); it is written only when absent, from this Linux machine's own id.
out=$(URL="$url" MARK="$state/created-policy-key" MID="$(cat /etc/machine-id 2>/dev/null || true)" csharp -e '
var hklm = Microsoft.Win32.Registry.LocalMachine;
var policy = @"SOFTWARE\Policies\Dorratix\WelveVo";
if (hklm.OpenSubKey(policy) == null) System.IO.File.WriteAllText(Environment.GetEnvironmentVariable("MARK"), "");
using (var k = hklm.CreateSubKey(policy)) k.SetValue("LicenceServerUrl", Environment.GetEnvironmentVariable("URL"));
var mid = Environment.GetEnvironmentVariable("MID") ?? "";
using (var c = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
    if (c.GetValue("MachineGuid") == null && mid.Length >= 32)
        c.SetValue("MachineGuid", new Guid(mid.Substring(0, 32)).ToString());
Console.WriteLine("registry-ok");
' 2>&1)
# csharp exits 0 even when the snippet does not compile, so success is read from its output.
case "$out" in *registry-ok*) ;; *) echo "$out" >&2; "$here/stop.sh"; exit 1 ;; esac
echo "$url"
