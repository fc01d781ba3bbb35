#!/bin/sh
# Starts SelectCertificate on this machine, after setup.sh, with the stand-ins of stubs/:
# stubs/bin/winhttpcertcfg on the PATH, the IIS configuration in $APPLICATIONHOST_CONFIG (a copy of
# stubs/applicationHost.config under run/ unless set) and the key grants in $WINHTTPCERTCFG_GRANTS.
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/run"
if [ -z "$APPLICATIONHOST_CONFIG" ]; then
    export APPLICATIONHOST_CONFIG="$here/run/applicationHost.config"
    [ -f "$APPLICATIONHOST_CONFIG" ] || cp "$here/stubs/applicationHost.config" "$APPLICATIONHOST_CONFIG"
fi
export WINHTTPCERTCFG_GRANTS="${WINHTTPCERTCFG_GRANTS:-$here/run/grants.txt}"
export PATH="$here/stubs/bin:$PATH"
exec mono "$here/src/SelectCertificate/bin/Debug/net48/SelectCertificate.exe" "$@"
