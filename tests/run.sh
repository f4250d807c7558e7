#!/bin/sh
# Runs both jobs through ./run.sh, as the installer runs the program, on a temporary registry and a
# temporary OpenVPN folder holding a copy of the stand-ins in stubs/bin. Build first: dotnet build src
cd "$(dirname "$0")/.." || exit 1
tmp=$(mktemp -d) && trap 'rm -rf "$tmp"' EXIT
export MONO_REGISTRY_PATH="$tmp/registry"
hklm="$MONO_REGISTRY_PATH/LocalMachine" vpn="$tmp/OpenVPN" config="$tmp/config"
mkdir -p "$vpn" && cp -R stubs/bin "$vpn/" || exit 1

expect() { # expect <what> <command...>: the test fails, saying <what>, unless the command succeeds
    what=$1; shift
    "$@" || { echo "  expected $what"; return 1; }
}
fails() { # fails <what> <command...>: the test fails, saying <what>, unless the command fails (its output dropped)
    what=$1; shift
    ! "$@" >/dev/null 2>&1 || { echo "  expected $what"; return 1; }
}
value() { # the value <name> of HKLM\SOFTWARE\Wow6432Node\OpenVPN, from Mono's values.xml
    sed -n "/<value name=\"$1\"/{n;s/.*>\(.*\)<\/value>/\1/p;}" "$hklm/software/wow6432node/openvpn/values.xml"
}

test_install() { # with a leftover SOFTWARE\OpenVPN key, installed twice as an upgrade does; a failed step exits non-zero
    mkdir -p "$tmp/broken" && cp -R stubs/bin "$tmp/broken/" && : > "$tmp/broken/services" &&
    fails 'a failed service install reported' ./run.sh "-install,$tmp/broken,$config" &&
    fails 'a missing config folder reported' ./run.sh "-install,$vpn" &&
    mkdir -p "$hklm/software/openvpn" &&
    ./run.sh "-install,$vpn,$config" >/dev/null && ./run.sh "-install,$vpn,$config" >"$tmp/out" &&
    expect 'the old SOFTWARE\OpenVPN key gone' [ ! -d "$hklm/software/openvpn" ] &&
    expect "config_dir $config/ovpn" [ "$(value config_dir)" = "$config/ovpn" ] &&
    expect "log_dir $config/log" [ "$(value log_dir)" = "$config/log" ] &&
    expect "exe_path $vpn/bin\\openvpn.exe" [ "$(value exe_path)" = "$vpn/bin\\openvpn.exe" ] &&
    expect 'OpenVPNService installed once, granted everyone=RTO' [ "$(cat "$vpn/services/OpenVPNService")" = everyone=RTO ] &&
    expect 'the subinacl arguments printed' grep -qF '/SERVICE "OpenVPNService" /GRANT=everyone=RTO' "$tmp/out"
}

test_uninstall() {
    ./run.sh "-uninstall,$vpn" &&
    expect 'the Wow6432Node\OpenVPN key gone' [ ! -d "$hklm/software/wow6432node/openvpn" ] &&
    expect 'OpenVPNService removed' [ ! -e "$vpn/services/OpenVPNService" ]
}

passed=0 failed=0
for t in test_install test_uninstall; do
    if $t; then passed=$((passed + 1)); echo "ok $t"; else failed=$((failed + 1)); echo "FAIL $t"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
