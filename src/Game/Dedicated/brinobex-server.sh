#!/usr/bin/env bash
# brinobex-server.sh: installs and runs a Brinobex dedicated server on this Linux machine.
# The game's Servers page uploads it over SSH and runs it; it can be run by hand as well.
# Needs bash, tar, the .NET runtime (`dotnet`), and curl or wget for downloads.
#
#   install --dir D --port P --source URL [--package TGZ]
#               put the game in D/app (from TGZ, or from URL/brinobex-server.tar.gz), copy this
#               script to D, write D/server.conf, make the admin key, (where crontab exists)
#               add an @reboot line that starts it after a reboot, and start the server
#   start | stop | restart | status --dir D
#   update --dir D     if SOURCE/latest.json names another version, download it, replace D/app
#                      (the data stays) and start again
#   uninstall --dir D  stop, remove the @reboot line, and remove D with everything in it
#   log --dir D        the last 50 lines of D/server.log
#   key --dir D        the admin key from D/data/admin.key
#
# Layout: D/brinobex-server.sh, D/app/ (the published game, with a one-line VERSION file),
# D/data/ (the server's data), D/server.conf (PORT=, SOURCE=), D/server.log, D/server.pid.
# Output is KEY=value lines: STATE, VERSION, LOG (may repeat), KEY, ERROR. A failure prints
# one ERROR= line and exits non-zero.

set -u
# Microsoft's install script puts dotnet in ~/.dotnet, which an SSH command's PATH lacks.
PATH="$PATH:${HOME:-}/.dotnet"

die() { echo "ERROR=$*"; exit 1; }
have() { command -v "$1" >/dev/null 2>&1; }

conf() { sed -n "s/^$1=//p" "$D/server.conf" 2>/dev/null | tail -n 1; }

version() {
    local v=""
    [ -f "$D/app/VERSION" ] && v=$(head -n 1 "$D/app/VERSION" | tr -d '[:space:]')
    echo "${v:-unknown}"
}

# The pid counts only while that process is alive and runs in D/app, so a pid that another
# program got after a reboot is never taken for the server.
running() {
    local pid
    pid=$(cat "$D/server.pid" 2>/dev/null) || return 1
    [[ $pid =~ ^[0-9]+$ ]] && kill -0 "$pid" 2>/dev/null \
        && [ "$(readlink "/proc/$pid/cwd" 2>/dev/null)" = "$D/app" ]
}

# Whether something answers HTTP on the port; any status counts.
answers() {
    if have curl; then curl -s -m 2 -o /dev/null "http://127.0.0.1:$1/chirp-hello"
    else (: <"/dev/tcp/127.0.0.1/$1") 2>/dev/null; fi
}

log_tail() {
    if [ -s "$D/server.log" ]; then tail -n "$1" "$D/server.log" | tr -d '\r' | sed 's/^/LOG=/'
    else echo "LOG=The server has written no log yet."; fi
}

report() {
    if [ ! -d "$D/app" ]; then echo "STATE=missing"; return; fi
    if running; then echo "STATE=running"; else echo "STATE=stopped"; fi
    echo "VERSION=$(version)"
}

# fetch URL FILE, or fail saying why.
fetch() {
    local why
    if have curl; then why=$(curl -fsSL --connect-timeout 20 -o "$2" "$1" 2>&1)
    elif have wget; then why=$(wget -nv -T 20 -O "$2" "$1" 2>&1)
    else die "Neither curl nor wget is installed here, so nothing can be downloaded."
    fi || die "Couldn't download $1 ($(echo "${why:-failed}" | tail -n 1))."
}

# Unpacks a .tar.gz into $TMP/app and checks that it holds the game.
unpack() {
    local why
    mkdir -p "$TMP/app"
    why=$(tar -xzf "$1" -C "$TMP/app" 2>&1) \
        || die "The game package couldn't be unpacked ($(echo "$why" | grep -m 1 .))."
    [ -f "$TMP/app/Brinobex.dll" ] || die "The game package has no Brinobex.dll at its top level."
}

# Puts $TMP/app in place of D/app; the old one goes with $TMP.
replace_app() {
    if [ -d "$D/app" ]; then mv "$D/app" "$TMP/old" || die "Couldn't move the old game out of $D/app."; fi
    mv "$TMP/app" "$D/app" || die "Couldn't put the game in $D/app."
}

start_server() {
    if running; then echo "LOG=The server is already running."; return; fi
    have dotnet || die "The .NET runtime (dotnet) isn't installed on this machine, or isn't on the PATH."
    [ -f "$D/app/Brinobex.dll" ] || die "The game isn't installed in $D/app."
    local port i
    port=$(conf PORT)
    [[ $port =~ ^[0-9]+$ ]] || die "$D/server.conf names no port."
    answers "$port" && die "Port $port is already in use by another program."
    # The game finds its web files in its working folder. The working folder is set here, before
    # the fork, so running() can see it at once. Its own session keeps it clear of the SSH
    # session, and lets stop reach anything it started.
    cd "$D/app" || die "Couldn't enter $D/app."
    local launch=(nohup)
    have setsid && launch=(setsid nohup)
    CHIRP_DATA_DIR="$D/data" CHIRP_LAN_PORT="$port" "${launch[@]}" dotnet "$D/app/Brinobex.dll" \
        --dedicated "$D/data" --urls "http://localhost:$port" >>"$D/server.log" 2>&1 </dev/null &
    echo $! >"$D/server.pid"
    for ((i = 0; i < 40; i++)); do   # about 20 s
        running || { log_tail 20; die "The server stopped while starting: see the log."; }
        answers "$port" && return
        sleep 0.5
    done
    log_tail 20
    die "The server is still starting after 20 seconds and doesn't answer on port $port yet: check its status again shortly."
}

stop_server() {
    local pid i
    if running; then
        pid=$(cat "$D/server.pid")
        kill -TERM "$pid" 2>/dev/null
        for ((i = 0; i < 20; i++)); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        # Whatever is left of it after 10 s, and anything it started, is killed outright.
        kill -KILL -- "-$pid" 2>/dev/null || kill -KILL "$pid" 2>/dev/null
        for ((i = 0; i < 10; i++)); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    fi
    rm -f "$D/server.pid"
}

# The user's crontab without this server's @reboot line; with "add", with that line, which starts
# the server again after a reboot.
at_reboot() {
    have crontab || return 0
    { crontab -l 2>/dev/null | grep -vF "$D/brinobex-server.sh"
      [ "$1" = add ] && echo "@reboot \"$D/brinobex-server.sh\" start --dir \"$D\" >/dev/null 2>&1"; } | crontab -
}

main() {
    local cmd="${1:-}" port="" source="" package=""
    [ $# -gt 0 ] && shift
    D=""
    while [ $# -gt 0 ]; do
        [ $# -ge 2 ] || die "$1 needs a value."
        case "$1" in
            --dir) D=$2 ;;
            --port) port=$2 ;;
            --source) source=${2%/} ;;
            --package) package=$2 ;;
            *) die "Unknown option $1." ;;
        esac
        shift 2
    done
    case "$cmd" in
        install | start | stop | restart | status | update | uninstall | log | key) ;;
        *) die "Unknown command '$cmd': use install, start, stop, restart, status, update, uninstall, log or key." ;;
    esac
    [ -n "$D" ] || die "No server folder given (--dir)."

    if [ "$cmd" = install ]; then
        [[ $port =~ ^[1-9][0-9]{0,4}$ && $port -le 65535 ]] || die "The game port must be a number from 1 to 65535."
        [ -n "$package" ] || [ -n "$source" ] || die "Give --package or --source, so there's a game to install."
        [ -z "$package" ] || [ -f "$package" ] || die "There's no game package at $package."
        have dotnet || die "The .NET runtime (dotnet) isn't installed on this machine, or isn't on the PATH."
        mkdir -p "$D" || die "Couldn't make the folder $D."
    elif [ ! -d "$D" ]; then
        [ "$cmd" = status ] && { echo "STATE=missing"; exit 0; }
        die "Nothing is installed at $D."
    fi
    D=$(cd "$D" && pwd -P) || die "Couldn't enter $D."

    if [ "$cmd" = install ] || [ "$cmd" = update ]; then
        TMP=$(mktemp -d "$D/.tmp.XXXXXX") || die "Couldn't write in $D."
        trap 'rm -rf "$TMP"' EXIT
    fi

    case "$cmd" in
        install)
            local self="${BASH_SOURCE[0]}"
            if ! [ "$self" -ef "$D/brinobex-server.sh" ]; then
                cp "$self" "$D/brinobex-server.sh" || die "Couldn't copy the script into $D."
            fi
            chmod 755 "$D/brinobex-server.sh"
            if [ -z "$package" ]; then
                package="$TMP/package.tar.gz"
                fetch "$source/brinobex-server.tar.gz" "$package"
            fi
            unpack "$package"
            stop_server
            replace_app
            printf 'PORT=%s\nSOURCE=%s\n' "$port" "$source" >"$D/server.conf"
            mkdir -p "$D/data" || die "Couldn't make $D/data."
            if [ ! -f "$D/data/admin.key" ]; then
                (umask 077; od -An -N32 -tx1 /dev/urandom | tr -d ' \n'; echo) >"$D/data/admin.key" \
                    || die "Couldn't write the admin key."
                chmod 600 "$D/data/admin.key"
            fi
            at_reboot add
            start_server
            report
            ;;
        start) start_server; report ;;
        stop) stop_server; report ;;
        restart) stop_server; start_server; report ;;
        status) report ;;
        update)
            [ -d "$D/app" ] || die "The game isn't installed in $D: install it first."
            source=$(conf SOURCE)
            [ -n "$source" ] || die "No update site is set in $D/server.conf."
            fetch "$source/latest.json" "$TMP/latest.json"
            local have_v new_v
            have_v=$(version)
            new_v=$(tr -d '\r\n' <"$TMP/latest.json" | sed -n 's/.*"version"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p')
            [[ $new_v =~ ^[0-9A-Za-z._-]{1,40}$ ]] || die "The update site's latest.json names no usable version."
            if [ "$new_v" = "$have_v" ]; then
                echo "LOG=Already up to date (version $have_v)."
            else
                fetch "$source/brinobex-server.tar.gz" "$TMP/package.tar.gz"
                unpack "$TMP/package.tar.gz"
                stop_server
                replace_app
                echo "LOG=Updated from version $have_v to $(version)."
                start_server
            fi
            report
            ;;
        uninstall)
            # Only a folder this script was installed into is removed, never a home folder or /.
            [ -f "$D/brinobex-server.sh" ] || die "$D doesn't look like a Brinobex server folder, so it was left alone."
            if [ "$D" = / ] || [ "$D" -ef "${HOME:-/}" ]; then die "Refusing to remove $D."; fi
            stop_server
            at_reboot remove
            cd / || die "Couldn't leave $D."
            rm -rf "$D" || die "Couldn't remove all of $D."
            echo "STATE=missing"
            ;;
        log) log_tail 50 ;;
        key)
            [ -f "$D/data/admin.key" ] || die "The server has no admin key yet ($D/data/admin.key is missing)."
            local k
            k=$(tr -d '[:space:]' <"$D/data/admin.key")
            k=${k,,}
            [[ ${#k} -ge 32 && $k =~ ^[0-9a-f]+$ ]] || die "The admin key in $D/data/admin.key is too short or not hex."
            echo "KEY=$k"
            ;;
    esac
}

# On one line, so bash has read all of it before anything runs (install may copy over this file).
main "$@"; exit 0
