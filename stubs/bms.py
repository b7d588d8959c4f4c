#!/usr/bin/env python3
"""Stand-in for the BMS on the serial port (a device): it speaks the program's text protocol on
its standard input and output, which socat links to a pseudo-terminal.

What it serves comes from a plain text file of hex lines (identity, settings, variables and the
three graph data), read again whenever the file changes:
  HomeChar (ESC) and other terminal keys  -> a text screen ended by ETX
  q s x v t r                             -> "|" + char + hex(length, data, checksum) + "|"
  Q S X (framed the same way, no bars)    -> stored: serial number, settings (in settings mode
                                             only), leading variables bytes; X with FF in byte
                                             0 resets
  U V W                                   -> firmware upgrade: U announces the block count, V
                                             carries a block, W is answered 'Y' when every
                                             announced block came with a good checksum, else 'N'
A frame with a bad checksum is ignored.
"""
import os
import sys

ESC, ETX = "\x1b", "\x03"
FRAMED = "QSXUV"


class Bms:
    def __init__(self, path):
        self.path = path
        self.mtime = None
        self.file = {}
        self.data = {}
        self.upgrade_blocks = 0
        self.good_blocks = 0

    def read_file(self):
        lines = (line.strip() for line in open(self.path))
        return dict((key.strip(), value.strip()) for key, value in
                    (line.split("=", 1) for line in lines if "=" in line and not line.startswith("#")))

    def load(self):
        """Reads the data file again when it changed since the last read, and takes the lines
        that changed; what the program wrote elsewhere stays."""
        mtime = os.stat(self.path).st_mtime
        if mtime == self.mtime:
            return
        self.mtime = mtime
        lines = self.read_file()
        for key, value in lines.items():
            if self.file.get(key) != value:
                self.data[key] = bytearray.fromhex(value)
        self.file = lines

    def monitored_cell(self):
        """Fills the monitored cell's readings from the graph data of the cell the program chose."""
        variables = self.data["variables"]
        cell = variables[0x64]
        if cell < len(self.data["voltages"]):
            variables[0x67] = self.data["voltages"][cell]
            variables[0x68] = variables[0x69] = self.data["temperatures"][cell]
            variables[0x6A] = self.data["resistances"][cell]

    def reply(self, command):
        self.load()
        if command == "x":
            self.monitored_cell()
        data = {"q": "identity", "s": "settings", "x": "variables",
                "v": "voltages", "t": "temperatures", "r": "resistances"}[command]
        payload = bytes([len(self.data[data]) % 256]) + bytes(self.data[data])
        payload += bytes([(-sum(payload)) % 256])
        return "|" + command + payload.hex().upper() + "|"

    def store(self, command, payload):
        self.load()
        variables = self.data["variables"]
        if command == "Q":
            self.data["identity"][3:5] = payload[0:2]
        elif command == "S" and variables[0x20] & 1:
            self.data["settings"][0:len(payload)] = payload
        elif command == "X" and payload[0] == 0xFF:
            # Powers up again: the measurements start from the file, the settings stay.
            self.data["variables"] = bytearray.fromhex(self.file["variables"])
        elif command == "X":
            variables[0:len(payload)] = payload
        elif command == "U":
            self.upgrade_blocks = payload[0] * 256 + payload[1]
            self.good_blocks = 0
        elif command == "V":
            self.good_blocks += 1

    def screen(self, key):
        self.load()
        identity = self.data["identity"]
        variables = self.data["variables"]
        if key == ESC:
            text = ("Main menu\r\n"
                    "BMS type %c, rev. %.2f, S/N %d\r\n"
                    "1  Pack status\r\n2  Cell status\r\n" %
                    (chr(65 + identity[0]), (identity[1] * 256 + identity[2]) / 100,
                     identity[3] * 256 + identity[4]))
        elif key == "1":
            text = ("Pack status\r\nVoltage %.1f V\r\nCurrent %.1f A\r\nSOC %d %%\r\n" %
                    ((variables[0x0F] * 256 + variables[0x10]) / 10,
                     int.from_bytes(variables[0x28:0x2A], "big", signed=True) / 10, variables[0x0E] // 2))
        elif key == "2":
            text = "Cell status\r\n" + "".join(
                "Cell %d: %.2f V\r\n" % (i, 2 + v / 100) for i, v in enumerate(self.data["voltages"]))
        else:
            text = "Unknown key %r\r\nPress ESC for the main menu\r\n" % key
        return ESC + "[H" + text + ETX


def main():
    bms = Bms(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "bms-data.txt"))

    def read_char():
        byte = os.read(0, 1)
        if not byte:
            sys.exit(0)
        return chr(byte[0])

    def send(text):
        os.write(1, text.encode("latin-1"))

    while True:
        char = read_char()
        if char in FRAMED:
            hex_text = read_char() + read_char()
            try:
                length = int(hex_text, 16)
                hex_text += "".join(read_char() for _ in range(2 * length + 2))
                frame = bytes.fromhex(hex_text)
            except ValueError:
                continue
            if sum(frame) % 256 == 0:
                bms.store(char, frame[1:-1])
        elif char == "W":
            send("Y" if bms.upgrade_blocks and bms.good_blocks == bms.upgrade_blocks else "N")
            bms.upgrade_blocks = 0
        elif char in "qsxvtr":
            send(bms.reply(char))
        else:
            send(bms.screen(char))


if __name__ == "__main__":
    main()
