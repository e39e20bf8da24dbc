#!/usr/bin/env python3
"""Writes a small pcap (Ethernet, IPv4) of a few TCP and UDP conversations on 127.0.0.1, the input
that softflowd -r turns into NetFlow v5/v9 or IPFIX exports. Usage: make-pcap.py <out.pcap>

Conversations (client 127.0.0.1 -> server 127.0.0.1):
  TCP 40001 -> 80:  handshake, a 100-byte request, a 1000-byte answer, FIN both ways (8 packets)
  TCP 40002 -> 22:  handshake, then RST from the server (3 packets)
  UDP 40003 -> 53:  a 40-byte query and an 80-byte answer (2 packets)
"""
import struct
import sys

START = 1704067200  # 2024-01-01T00:00:00Z, the capture time of the first packet
LOOPBACK = bytes([127, 0, 0, 1])
FIN, SYN, RST, PSH, ACK = 0x01, 0x02, 0x04, 0x08, 0x10


def checksum(data):
    if len(data) % 2:
        data += b"\0"
    total = sum(struct.unpack(f"!{len(data) // 2}H", data))
    while total >> 16:
        total = (total & 0xFFFF) + (total >> 16)
    return ~total & 0xFFFF


def ipv4(protocol, payload, ident):
    header = struct.pack("!BBHHHBBH4s4s", 0x45, 0, 20 + len(payload), ident, 0x4000, 64, protocol, 0,
                         LOOPBACK, LOOPBACK)
    header = header[:10] + struct.pack("!H", checksum(header)) + header[12:]
    return header + payload


def tcp(sport, dport, seq, ack, flags, data=b""):
    segment = struct.pack("!HHIIBBHHH", sport, dport, seq, ack, 5 << 4, flags, 65535, 0, 0) + data
    pseudo = LOOPBACK + LOOPBACK + struct.pack("!BBH", 0, 6, len(segment))
    return segment[:16] + struct.pack("!H", checksum(pseudo + segment)) + segment[18:]


def udp(sport, dport, data):
    datagram = struct.pack("!HHHH", sport, dport, 8 + len(data), 0) + data
    pseudo = LOOPBACK + LOOPBACK + struct.pack("!BBH", 0, 17, len(datagram))
    return datagram[:6] + struct.pack("!H", checksum(pseudo + datagram)) + datagram[8:]


def ethernet(ip_packet):
    return b"\0" * 12 + struct.pack("!H", 0x0800) + ip_packet


def packets():
    """(seconds after START, protocol, transport bytes) in capture order."""
    c, s = 1000, 5000
    yield 0.0, 6, tcp(40001, 80, c, 0, SYN)
    yield 0.1, 6, tcp(80, 40001, s, c + 1, SYN | ACK)
    yield 0.2, 6, tcp(40001, 80, c + 1, s + 1, ACK)
    yield 0.3, 6, tcp(40001, 80, c + 1, s + 1, PSH | ACK, b"G" * 100)
    yield 0.4, 6, tcp(80, 40001, s + 1, c + 101, PSH | ACK, b"H" * 1000)
    yield 0.5, 6, tcp(40001, 80, c + 101, s + 1001, FIN | ACK)
    yield 0.6, 6, tcp(80, 40001, s + 1001, c + 102, FIN | ACK)
    yield 0.7, 6, tcp(40001, 80, c + 102, s + 1002, ACK)
    yield 1.0, 6, tcp(40002, 22, 2000, 0, SYN)
    yield 1.1, 6, tcp(22, 40002, 0, 2001, RST | ACK)
    yield 2.0, 17, udp(40003, 53, b"Q" * 40)
    yield 2.1, 17, udp(53, 40003, b"A" * 80)


def main(path):
    with open(path, "wb") as out:
        # Global header: magic, version 2.4, zone 0, accuracy 0, snaplen, LINKTYPE_ETHERNET.
        out.write(struct.pack("<IHHiIII", 0xA1B2C3D4, 2, 4, 0, 0, 65535, 1))
        for ident, (offset, protocol, transport) in enumerate(packets(), start=1):
            frame = ethernet(ipv4(protocol, transport, ident))
            seconds = START + int(offset)
            micros = int(round((offset - int(offset)) * 1_000_000))
            out.write(struct.pack("<IIII", seconds, micros, len(frame), len(frame)) + frame)


if __name__ == "__main__":
    main(sys.argv[1])
