#!/bin/sh
# Starts the stand-in for the SigLink bridge, ADAU1701 and EEPROM (Device/) on a pty linked to
# /dev/ttyACM0. With a command: runs it with the modem-line shim preloaded, then stops the link it
# started and exits with the command's status. Without one: keeps the link up in the foreground.
here=$(cd "$(dirname "$0")" && pwd)
shim="$here/Device/modemlines.so"
device="mono $here/Device/bin/Debug/net48/SigLinkDevice.exe"
[ -f "$shim" ] || gcc -shared -fPIC -o "$shim" "$here/Device/modemlines.c" -ldl || exit 1
[ $# -eq 0 ] && exec socat PTY,link=/dev/ttyACM0,raw,echo=0 EXEC:"$device"
socat PTY,link=/dev/ttyACM0,raw,echo=0 EXEC:"$device" &
link=$!
while [ ! -e /dev/ttyACM0 ]; do kill -0 $link 2>/dev/null || exit 1; sleep 0.1; done
SIGLINK_DEVICE_PID=$link LD_PRELOAD="$shim" "$@"
rc=$?
kill $link 2>/dev/null
exit $rc
