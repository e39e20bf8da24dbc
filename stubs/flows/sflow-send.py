#!/usr/bin/env python3
"""A small sFlow v5 agent stand-in: sends one datagram to 127.0.0.1:<port> holding one counter
sample (which collectors skip) and one flow sample of a TCP packet 127.0.0.1:40001 -> 127.0.0.1:80
(Ethernet with VLAN tag 10, IPv4, TCP SYN, 1 in 512 sampling, data source and input ifIndex 3,
output ifIndex 7), with an extended switch record. Standard library only.
Usage: sflow-send.py <port> [source address on 127.0.0.0/8, default 127.0.0.1]
"""
import socket
import struct
import sys

LOOPBACK = bytes([127, 0, 0, 1])


def u32(*values):
    return struct.pack(f"!{len(values)}I", *values)


def record(data_format, body):
    return u32(data_format, len(body)) + body


def sampled_frame():
    tcp = struct.pack("!HHIIBBHHH", 40001, 80, 1000, 0, 5 << 4, 0x02, 65535, 0, 0)
    ip = struct.pack("!BBHHHBBH4s4s", 0x45, 0x10, 20 + len(tcp), 1, 0x4000, 64, 6, 0, LOOPBACK, LOOPBACK)
    return b"\x02" * 6 + b"\x04" * 6 + struct.pack("!HHH", 0x8100, 10, 0x0800) + ip + tcp


def datagram():
    header = sampled_frame()
    padded = header + b"\0" * (-len(header) % 4)
    raw = record(1, u32(1, len(header) + 4, 4, len(header)) + padded)  # Ethernet, frame length with FCS
    switch = record(1001, u32(10, 0, 10, 0))
    flow = record(1, u32(1, 3, 512, 512 * 100, 0, 3, 7, 2) + raw + switch)
    counters = record(2, u32(1, 3, 0))  # a counter sample with no counter records
    return u32(5, 1) + LOOPBACK + u32(0, 1, 60000, 2) + counters + flow


def main():
    port = int(sys.argv[1])
    source = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sock:
        sock.bind((source, 0))
        sock.sendto(datagram(), ("127.0.0.1", port))


if __name__ == "__main__":
    main()
