#!/usr/bin/env bash
# Starts TorraVio as its user would: builds it, prepares a SoftHSM2 token (label, user PIN 1234,
# an AFRL data object) behind the hot-plug token stand-in, links it as \eTPKCS11.dll in a run
# folder, and runs the tray program there. Without a desktop it brings up Xvfb and trayer.
# The token is inserted while $STYX_TOKEN_FLAG exists: remove it to pull the token, touch it to
# plug it back in.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=${TORRAVIO_RUN:-$here/run}
dotnet build "$here/StyxTokenUserManager/StyxTokenUserManager.csproj" -nologo -v q
bin=$here/StyxTokenUserManager/bin/Debug/net48

mkdir -p "$run/tokens"
export SOFTHSM2_CONF=$run/softhsm2.conf
printf 'directories.tokendir = %s\nobjectstore.backend = file\nlog.level = ERROR\n' "$run/tokens" > "$SOFTHSM2_CONF"
if [ -z "$(ls -A "$run/tokens")" ]; then
    softhsm2-util --init-token --free --label TorraVio --pin 1234 --so-pin 12345678
    head -c 64 /dev/urandom > "$run/afrl.bin"
    pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234 \
        --write-object "$run/afrl.bin" --type data --label AFRL --private
fi

export STYX_PKCS11_MODULE=/usr/lib/softhsm/libsofthsm2.so
export STYX_TOKEN_FLAG=${STYX_TOKEN_FLAG:-$run/token-present}
export STYXEXT_PIN_DIR=${STYXEXT_PIN_DIR:-$run/pins}
touch "$STYX_TOKEN_FLAG"
ln -sf "$bin/hotplug-pkcs11.so" "$run/\\eTPKCS11.dll"
export LD_LIBRARY_PATH=$run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}

if [ -z "$DISPLAY" ]; then
    export DISPLAY=:42
    Xvfb $DISPLAY -screen 0 1024x768x24 &
    sleep 1
    trayer --edge top --align right --widthtype request --height 24 &
fi
cd "$run"
exec mono "$bin/TorraVio.exe"
