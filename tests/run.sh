#!/bin/bash
# Builds both programs, then runs each job of the app window and the setup
# under Mono as a user would. Needs a display: xvfb-run -a bash tests/run.sh
cd "$(dirname "$0")/.." || exit 1
dotnet build CircuitAnatomySetup/CircuitAnatomySetup.csproj -nologo -v q || exit 1
APP=CircuitAnatomy/bin/Debug/net48/CircuitAnatomy.exe
SETUP=CircuitAnatomySetup/bin/Debug/net48/CircuitAnatomySetup.exe
T=$(mktemp -d)
trap 'kill $SERVER; rm -rf "$T"' EXIT

mkdir -p "$T/pages" "$T/file"
for p in a:'Page A' b:'Page B' empty:''; do
    echo "<html><head><title>${p#*:}</title></head></html>" > "$T/pages/${p%%:*}.html"
done
PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$PORT" --bind 127.0.0.1 -d "$T/pages" > /dev/null 2>&1 &
SERVER=$!
PAGES=http://127.0.0.1:$PORT

passed=0 failed=0
result() {
    if [ "$2" = 0 ]; then passed=$((passed + 1)); echo "ok: $1"
    else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
waitfor() { for i in $(seq 50); do eval "$1" && return 0; sleep 0.2; done; return 1; }
# The geometry of the window with this title: WIDTHxHEIGHT+X+Y.
win() { xwininfo -root -tree | sed -n "s/.*\"$1\": ()  \([0-9x+]*\) .*/\1/p"; }
# The text of the message box on screen, copied as a person would with Ctrl+C.
box() { waitfor '[ -n "$(win OK)" ]' && sleep 0.5 && xdotool key ctrl+c && sleep 0.5 && timeout 5 xclip -o -selection clipboard; }

# Starts the window; the page's script goes to it through say.
start() {
    rm -f "$T/in" && mkfifo "$T/in"
    XDG_DATA_HOME=${DATA:-$T/data} mono "$APP" "$@" < "$T/in" > "$T/out" 2> "$T/err" &
    PID=$!
    exec 3> "$T/in"
}
say() { echo "$1" >&3; }
# Closes the window's standard input, waits for it to end and returns its code.
finish() {
    exec 3>&-
    waitfor '! kill -0 $PID 2> /dev/null' || kill $PID
    wait $PID
}
lines() { [ "$(grep -c "$2" "$T/$1")" = "$3" ]; }

test_start() {
    start "$PAGES/a.html"
    waitfor '[ "$(win "Page A")" = 540x300+370+362 ]' &&
    say "go $PAGES/empty.html" && waitfor '[ "$(win "Circuit Anatomy")" = 540x300+370+362 ]'
    local r=$?; say close; finish; return $r
}

test_state() {
    start "$PAGES/a.html"
    waitfor 'lines out "{\"window\":\"normal\"}" 1' && say hello &&
    waitfor 'lines out "{\"window\":\"normal\"}" 2' &&
    xdotool windowsize "$(xdotool search --name "Page A")" 600 320 &&
    waitfor '[ "$(grep -c "{\"window\":\"normal\"}" "$T/out")" -ge 3 ]'
    local r=$?; say close; finish; return $r
}

test_frame() {
    start "$PAGES/a.html"
    waitfor '[ -n "$(win "Page A")" ]'
    for m in drag size:10 size:17 size:9 size:18 size:x close; do say $m; done
    finish && [ "$(grep SendMessage "$T/err")" = "$(printf 'SendMessage 161 2\nSendMessage 161 10\nSendMessage 161 17')" ]
}

test_full_and_compact() {
    start "$PAGES/a.html"
    waitfor '[ -n "$(win "Page A")" ]' && say full &&
    waitfor '[ "$(win "Page A")" = 540x462+370+281 ]' && lines err "^zoom 0.49$" 1 &&
    xdotool windowsize "$(xdotool search --name "Page A")" 880 462 &&
    waitfor 'lines err "^zoom 0.8$" 1' && say compact &&
    waitfor '[ "$(win "Page A")" = 540x300+370+362 ]' && lines err "^zoom 1$" 1
    local r=$?; say close; finish; return $r
}

test_links() {
    start "$PAGES/a.html"
    waitfor '[ -n "$(win "Page A")" ]' && say "go $PAGES/b.html" &&
    waitfor '[ -n "$(win "Page B")" ]' &&
    say "go http://circuit-anatomy.invalid/" && say "new $PAGES/a.html" && sleep 2 &&
    [ -n "$(win "Page B")" ]
    local r=$?; say close; finish; return $r
}

test_storage_handoff() {
    local old="$T/data/CircuitAnatomy/browser/Default" new="$T/data/CircuitAnatomy/window/EBWebView/Default"
    mkdir -p "$old/Local Storage/leveldb" "$old/IndexedDB/db" "$old/Session Storage"
    echo 1 | tee "$old/Local Storage/leveldb/1.log" "$old/IndexedDB/db/2.log" "$old/Session Storage/3.log" > /dev/null
    start "$PAGES/a.html"; waitfor '[ -n "$(win "Page A")" ]'; say close; finish
    cat "$new/Local Storage/leveldb/1.log" "$new/IndexedDB/db/2.log" "$new/Session Storage/3.log" > "$T/copied"
    echo 2 > "$old/IndexedDB/db/2.log"
    start "$PAGES/a.html"; waitfor '[ -n "$(win "Page A")" ]'; say close; finish
    [ "$(cat "$T/copied")" = "$(printf '1\n1\n1')" ] && [ "$(cat "$new/IndexedDB/db/2.log")" = 1 ]
}

test_fallback() {
    local r=0
    for case in "$T/data|not a url" "$T/file/x|$PAGES/a.html"; do
        touch "$T/file/x"
        DATA=${case%%|*} start "${case#*|}"
        box | grep -q "Circuit Anatomy could not start its window (" || r=1
        xdotool key Return; finish || r=1
    done
    return $r
}

test_setup_quiet() {
    TMPDIR="$T/tmp" PATH="$PWD/stubs:$PATH" timeout 60 mono "$SETUP" /quiet > "$T/setup" &&
    [ "$(head -1 "$T/setup")" = "$T/tmp/CircuitAnatomySetup/Circuit Anatomy/install.cmd" ] &&
    grep -qx CircuitAnatomy.exe "$T/setup" && [ ! -e "$T/tmp/CircuitAnatomySetup" ]
}

test_setup_cancel() {
    TMPDIR="$T/tmp" PATH="$PWD/stubs:$PATH" timeout 60 mono "$SETUP" > "$T/setup" &
    local pid=$!
    box | grep -q "Install Circuit Anatomy for your Windows account?" && xdotool key Escape
    wait $pid; [ $? = 1 ] && [ ! -e "$T/tmp/CircuitAnatomySetup" ] && [ ! -s "$T/setup" ]
}

# A payload with an entry that points outside the folder, and no install.cmd.
test_setup_errors() {
    mkdir -p "$T/bad/tmp" && (cd "$T/bad" &&
    python3 -c 'import zipfile; z = zipfile.ZipFile("app.zip", "w"); z.writestr("../escaped.txt", "x"); z.close()' &&
    mcs -nologo -r:System.Windows.Forms.dll -r:System.IO.Compression.dll -resource:app.zip,app.zip \
        -out:setup.exe "$OLDPWD/CircuitAnatomySetup/src/Circuit_Anatomy_Setup.cs") || return 1
    TMPDIR="$T/bad/tmp" PATH="$PWD/stubs:$PATH" timeout 60 mono "$T/bad/setup.exe" /quiet 2> /dev/null &
    local pid=$!
    box | grep -q "The installer step returned code 1." && xdotool key Return
    wait $pid; [ $? = 2 ] && [ ! -e "$T/bad/escaped.txt" ]
}

for t in start state frame full_and_compact links storage_handoff fallback setup_quiet setup_cancel setup_errors; do
    test_$t; result $t $?
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
