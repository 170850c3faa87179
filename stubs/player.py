#!/usr/bin/env python3
"""Plain stand-in for the media player's remote-control server that ac.dll (stubs/ac.c) talks to.

python3 stubs/player.py [--host H] [--port P] TITLE...
Serves requests "ID VERB ARG" over UDP, answering "ID OK TEXT" or "ID ERR refused", and sends
"EVT FLAGS" and "MSG TEXT" to the listeners whose flags hold them. Prints a line for each
request and each event or message it sends. --port 0 takes a free port; the first line names it.
"""
import argparse
import re
import socket
import sys

PLAY, PAUSE, STOP, MSG, CHANGE, PLAYLIST_CHANGE, PLAYLIST_READY = 0x1, 0x2, 0x4, 0x40, 0x80, 0x100, 0x200
STATES = {"play": ("playing", PLAY), "pause": ("paused", PAUSE), "stop": ("stopped", STOP)}

parser = argparse.ArgumentParser()
parser.add_argument("--host", default="127.0.0.1")
parser.add_argument("--port", type=int, default=60333)
parser.add_argument("titles", nargs="*")
args = parser.parse_args()
sys.stdout.reconfigure(line_buffering=True)

titles = list(args.titles)
indexed = len(titles)
pos = 1
state = "stopped"
listeners = {}
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind((args.host, args.port))
print("listening on %s:%d" % sock.getsockname())


def variable(name):
    values = {"var_ll": len(titles), "var_indexed": indexed, "var_pos": pos,
              "var_name": titles[pos - 1] if titles else "", "var_state": state}
    return str(values[name])


def send(flag, text):
    for (host, port), flags in list(listeners.items()):
        if flags & flag:
            sock.sendto(text.encode(), (host, port))
            print("sent %s to %s:%d" % (text, host, port))


def execute(command):
    global pos, state, indexed
    word, _, rest = command.partition(" ")
    if command in STATES:
        state, flag = STATES[command]
        send(flag, "EVT %d" % flag)
    elif command in ("next", "prev"):
        pos = (pos + (1 if command == "next" else -1) - 1) % max(len(titles), 1) + 1
        send(CHANGE, "EVT %d" % CHANGE)
        send(MSG, "MSG " + variable("var_name"))
    elif word == "add" and rest:
        titles.append(rest)
        send(PLAYLIST_CHANGE, "EVT %d" % PLAYLIST_CHANGE)
    elif command == "reindexq":
        indexed = len(titles)
        send(PLAYLIST_READY, "EVT %d" % PLAYLIST_READY)
    else:
        raise KeyError(command)
    return ""


def listen(arg):
    host, port, flags = arg.split()[:3]
    listeners[(host, int(port))] = int(flags)
    return ""


def unlisten(arg):
    host, port = arg.split()
    listeners.pop((host, int(port)), None)
    return ""


verbs = {
    "EVAL": variable,
    "FORMAT": lambda spec: re.sub(r"%(\w+)", lambda word: variable("var_" + word.group(1)), spec),
    "EXEC": execute,
    "PING": lambda arg: "",
    "PLAYLIST": lambda arg: "\n".join(titles),
    "LISTEN": listen,
    "UNLISTEN": unlisten,
}

while True:
    data, sender = sock.recvfrom(65535)
    request_id, _, request = data.decode("utf-8", "replace").partition(" ")
    verb, _, arg = request.partition(" ")
    print("%s:%d %s" % (sender[0], sender[1], request))
    try:
        answer = "OK " + verbs[verb](arg)
    except (KeyError, ValueError):
        answer = "ERR refused"
    sock.sendto(("%s %s" % (request_id, answer)).encode(), sender)
