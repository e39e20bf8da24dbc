#!/usr/bin/env python3
"""RouterOS API stand-in for NetMon: the API's sentence protocol on TCP (127.0.0.1:8728).

Answers what NetMon sends, from data.json beside this file:
  /login            =name= =password= (RouterOS 6.43+), or for a user marked "challenge" the older
                    MD5 challenge (!done =ret=<hex>, then =response=00<md5(0x00+password+challenge)>)
  <path>/print      rows of data.json "paths", honouring =.proplist=; an unknown path is a !trap
  /tool/torch       =interface= plus the grouping/filter parameters (src-address, dst-address,
                    port, ip-protocol, mac-protocol, vlan-id, dscp) and =duration=; a set of !re
                    rows per second (rates of data.json "torch" varied each second) until the
                    duration ends or /cancel =tag= arrives (then !trap "interrupted", category 2)
  /cancel, /quit
Every reply carries the command's .tag. Standard library only.
"""

import argparse
import hashlib
import ipaddress
import json
import os
import random
import socket
import socketserver
import threading
import time

DATA_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")


def encode_length(n):
    if n < 0x80:
        return bytes([n])
    if n < 0x4000:
        return (n | 0x8000).to_bytes(2, "big")
    if n < 0x200000:
        return (n | 0xC00000).to_bytes(3, "big")
    if n < 0x10000000:
        return (n | 0xE0000000).to_bytes(4, "big")
    return b"\xf0" + n.to_bytes(4, "big")


def encode_sentence(words):
    out = bytearray()
    for word in words:
        data = word.encode("utf-8")
        out += encode_length(len(data)) + data
    return bytes(out + b"\x00")


class Session(socketserver.BaseRequestHandler):
    """One API connection: a reader loop here, a thread per running torch."""

    def setup(self):
        self.data = self.server.data
        self.input = self.request.makefile("rb")
        self.write_lock = threading.Lock()
        self.user = None
        self.challenge = None
        self.running = {}  # tag -> threading.Event of a running torch

    # ---- wire

    def read_exact(self, n):
        data = self.input.read(n)
        if data is None or len(data) < n:
            raise EOFError
        return data

    def read_length(self):
        first = self.read_exact(1)[0]
        if first < 0x80:
            return first
        if first < 0xC0:
            return ((first & 0x3F) << 8) | self.read_exact(1)[0]
        if first < 0xE0:
            return ((first & 0x1F) << 16) | int.from_bytes(self.read_exact(2), "big")
        if first < 0xF0:
            return ((first & 0x0F) << 24) | int.from_bytes(self.read_exact(3), "big")
        if first == 0xF0:
            return int.from_bytes(self.read_exact(4), "big")
        raise EOFError  # control byte: not something a client sends

    def read_sentence(self):
        words = []
        while True:
            length = self.read_length()
            if length == 0:
                return words
            words.append(self.read_exact(length).decode("utf-8", "replace"))

    def send(self, reply, attributes=(), tag=None, extra=()):
        words = [reply] + ["=%s=%s" % (k, v) for k, v in attributes] + list(extra)
        if tag is not None:
            words.append(".tag=" + tag)
        with self.write_lock:
            self.request.sendall(encode_sentence(words))

    def trap(self, message, category, tag):
        self.send("!trap", [("category", category), ("message", message)], tag)
        self.send("!done", [], tag)

    # ---- commands

    def handle(self):
        try:
            while True:
                words = self.read_sentence()
                if not words:
                    continue
                command, attrs, tag = words[0], {}, None
                for word in words[1:]:
                    if word.startswith("="):
                        name, _, value = word[1:].partition("=")
                        attrs[name] = value
                    elif word.startswith(".tag="):
                        tag = word[5:]
                if not self.dispatch(command, attrs, tag):
                    return
        except (EOFError, OSError):
            pass
        finally:
            for stop in list(self.running.values()):
                stop.set()

    def dispatch(self, command, attrs, tag):
        if command == "/login":
            self.login(attrs, tag)
        elif command == "/quit":
            self.send("!fatal", extra=["session terminated on request"])
            return False
        elif self.user is None:
            self.trap("not logged in", "0", tag)
        elif command == "/cancel":
            stop = self.running.get(attrs.get("tag"))
            if stop is None:
                self.trap("unknown command tag", "0", tag)
            else:
                stop.set()
                self.send("!done", [], tag)
        elif command.endswith("/print"):
            self.print_menu(command[: -len("/print")], attrs, tag)
        elif command == "/tool/torch":
            self.start_torch(attrs, tag)
        else:
            self.trap("no such command", "0", tag)
        return True

    def login(self, attrs, tag):
        users = {u["name"]: u for u in self.data["users"]}
        user = users.get(attrs.get("name"))
        if user is not None and user.get("login") == "challenge":
            if "response" not in attrs:
                self.challenge = os.urandom(16)
                self.send("!done", [("ret", self.challenge.hex())], tag)
                return
            expected = "00" + hashlib.md5(b"\x00" + user["password"].encode("utf-8") + (self.challenge or b"")).hexdigest()
            ok = self.challenge is not None and attrs["response"].lower() == expected
        else:
            ok = user is not None and attrs.get("password") == user["password"]
        if ok:
            self.user = user["name"]
            self.send("!done", [], tag)
        else:
            self.trap("invalid user name or password (6)", "0", tag)

    def print_menu(self, path, attrs, tag):
        rows = self.data["paths"].get(path)
        if rows is None:
            self.trap("no such command", "0", tag)
            return
        proplist = attrs.get(".proplist")
        names = [n for n in proplist.split(",") if n] if proplist is not None else None
        for row in rows:
            keys = names if names is not None else list(row)
            self.send("!re", [(k, row[k]) for k in keys if k in row], tag)
        self.send("!done", [], tag)

    # ---- torch

    def start_torch(self, attrs, tag):
        interface = attrs.get("interface")
        if interface not in {i["name"] for i in self.data["paths"].get("/interface", [])}:
            self.trap("input does not match any value of interface", "1", tag)
            return
        stop = threading.Event()
        self.running[tag] = stop
        threading.Thread(target=self.run_torch, args=(interface, attrs, tag, stop), daemon=True).start()

    def run_torch(self, interface, attrs, tag, stop):
        duration = parse_seconds(attrs.get("duration", ""))
        end = time.monotonic() + duration if duration else None
        flows = self.data["torch"].get(interface, [])
        section = 0
        try:
            while True:
                for row in torch_rows(flows, attrs):
                    self.send("!re", [(".section", str(section))] + row, tag)
                section += 1
                wait = 1.0 if end is None else max(0.0, min(1.0, end - time.monotonic()))
                if stop.wait(wait):
                    self.send("!trap", [("category", "2"), ("message", "interrupted")], tag)
                    self.send("!done", [], tag)
                    return
                if end is not None and time.monotonic() >= end:
                    self.send("!done", [], tag)
                    return
        except OSError:
            pass
        finally:
            self.running.pop(tag, None)


def parse_seconds(text):
    """RouterOS time: plain seconds or a run of <n>w/d/h/m/s (ms ignored)."""
    text = text.strip()
    if not text:
        return 0
    if text.isdigit():
        return int(text)
    units = {"w": 604800, "d": 86400, "h": 3600, "m": 60, "s": 1}
    total, number = 0, ""
    for ch in text:
        if ch.isdigit():
            number += ch
        elif ch in units and number:
            total += int(number) * units[ch]
            number = ""
    return total


def address_matches(value, filters):
    """True when value lies in one of the given networks (a 0.0.0.0/0 or ::/0 only groups)."""
    if value is None:
        return False
    address = ipaddress.ip_address(value)
    return any(address in ipaddress.ip_network(f, strict=False) for f in filters)


def torch_rows(flows, attrs):
    """Groups the flows by the columns torch was asked for, keeps those the filters let through,
    and sums their rates, each flow's rate varied by up to 40% either way."""
    columns = []
    keep = []
    for name in ("src-address", "dst-address"):
        filters = [attrs[p] for p in (name, name + "6") if p in attrs]
        if filters:
            columns.append(name)
            keep.append(lambda f, n=name, fs=filters: address_matches(f.get(n), fs))
    if "port" in attrs:
        columns += ["src-port", "dst-port"]
        if attrs["port"] != "any":
            keep.append(lambda f, p=attrs["port"]: p in (f.get("src-port"), f.get("dst-port")))
    for name in ("ip-protocol", "mac-protocol", "vlan-id", "dscp"):
        if name in attrs:
            columns.append(name)
            if attrs[name] != "any":
                keep.append(lambda f, n=name, v=attrs[name]: f.get(n) == v)

    groups = {}
    for flow in flows:
        if not all(test(flow) for test in keep):
            continue
        key = tuple(flow.get(c) for c in columns)
        sums = groups.setdefault(key, {"tx": 0, "rx": 0, "tx-packets": 0, "rx-packets": 0})
        factor = random.uniform(0.6, 1.4)
        for rate in sums:
            sums[rate] += int(int(flow.get(rate, "0")) * factor)
    rows = []
    for key, sums in groups.items():
        row = [(c, v) for c, v in zip(columns, key) if v is not None]
        rows.append(row + [(k, str(v)) for k, v in sums.items()])
    return rows


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    request_queue_size = 32
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8728)
    args = parser.parse_args()
    with open(DATA_FILE, encoding="utf-8") as f:
        data = json.load(f)
    with Server(("127.0.0.1", args.port), Session) as server:
        server.data = data
        server.serve_forever()


if __name__ == "__main__":
    main()
