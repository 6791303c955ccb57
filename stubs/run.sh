#!/bin/sh
# Runs HideMe (`stubs/run.sh start`) or its tests (`stubs/run.sh test`) as root, as they would run on
# Windows: inside the network namespace "hideme" with its loopback up, with the stand-ins for the
# TAP adapter, RouteDll.dll, netsh.exe and the adapter's registry entries loaded, on the user's
# display or else on Xvfb. `start` also starts the VPN server stand-in with the account HideMe sends.
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/libRouteDll.so stubs/tap.c $(pkg-config --cflags mono-2)
dotnet build tests
ip netns add hideme 2>/dev/null || true
ip netns exec hideme ip link set lo up
export LD_PRELOAD=$PWD/stubs/libRouteDll.so LD_LIBRARY_PATH=$PWD/stubs PATH=$PWD/stubs:$PATH MONO_REGISTRY_PATH=$PWD/stubs/registry
if [ "$1" = test ]; then
	ip netns exec hideme dotnet test tests --no-build
else
	ip netns exec hideme mono tests/bin/Debug/net48/VpnServer.exe example_user example_password 127.0.0.2 127.0.0.3 127.0.0.4 &
	ip netns exec hideme mono src/bin/Debug/net48/HideMe.exe || true
	kill $!
fi
