#!/usr/bin/env python3
"""STAND-IN for a USB joystick base (an Arduino Micro class device, VID_2341 / PID_8037) and the grip
plugged into it, for a machine that has neither.

It makes a pseudo-terminal, links it at PATH and "plugs in" as Windows shows a device in the
registry stand-in (ZALVOTRA_REGISTRY): HARDWARE\\DEVICEMAP\\SERIALCOMM and
SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_2341&PID_8037. It answers the base's and the grip's text
protocol ("B|G CODE value" -> "ACK B|G CODE I value"), prints every calibration value written
(C5..C8), and after a 1200-baud touch acts as the Micro's AVR109 bootloader, writing the flash image
it receives to --flash. It unplugs when it ends (quit, end of stdin, SIGTERM, SIGINT).

stdin commands: grip on | grip off | move | rest | quit
Usage: python3 stubs/base_device.py /tmp/zalvotra-base-a [--grip] [--firmware 1.0] ...
"""
import argparse
import os
import select
import signal
import sys
import termios
import tty

parser = argparse.ArgumentParser(description="USB joystick base stand-in")
parser.add_argument("path", help="where the serial port is linked")
parser.add_argument("--grip", action="store_true", help="the grip is on the base at start")
parser.add_argument("--firmware", default="1.0", help="firmware version the base reports")
parser.add_argument("--base-range", nargs=2, type=int, default=[1000, 3000], metavar=("MIN", "MAX"))
parser.add_argument("--base-rest", type=int, default=2100)
parser.add_argument("--grip-range", nargs=2, type=int, default=[200, 800], metavar=("MIN", "MAX"))
parser.add_argument("--grip-rest", type=int, default=520)
parser.add_argument("--flash", default="flash.bin", help="file the bootloader writes the image to")
parser.add_argument("--registry", default=os.environ.get("ZALVOTRA_REGISTRY"))
args = parser.parse_args()
if not args.registry:
    sys.exit("base_device: set ZALVOTRA_REGISTRY or give --registry")


class Stick:
    """Raw angles: while moving, each read steps through a cycle that reaches min and max exactly."""

    def __init__(self, low, high, rest):
        up = [low + (high - low) * i // 8 for i in range(9)]
        self.cycle = up + up[-2:0:-1]
        self.rest = rest
        self.moving = False
        self.steps = {"RX": 0, "RY": 0}
        self.last = {"RX": rest, "RY": rest}
        self.calibration = {}

    def read(self, axis):
        if self.moving:
            self.last[axis] = self.cycle[self.steps[axis] % len(self.cycle)]
            self.steps[axis] += 1
        else:
            self.last[axis] = self.rest
        return self.last[axis]


base = Stick(*args.base_range, args.base_rest)
grip = Stick(*args.grip_range, args.grip_rest)
grip_on = args.grip

name = "ZALVOTRA%d" % os.getpid()
serialcomm = os.path.join(args.registry, "HARDWARE", "DEVICEMAP", "SERIALCOMM")
instance = os.path.join(args.registry, "SYSTEM", "CurrentControlSet", "Enum", "USB", "VID_2341&PID_8037", name)


def plug_in():
    os.makedirs(instance, exist_ok=True)
    with open(os.path.join(instance, "FriendlyName"), "w") as f:
        f.write("USB Serial Device (%s)" % args.path)
    os.makedirs(serialcomm, exist_ok=True)
    with open(os.path.join(serialcomm, name), "w") as f:
        f.write(args.path)


def unplug():
    for path in (os.path.join(serialcomm, name), os.path.join(instance, "FriendlyName"), args.path):
        try:
            os.remove(path)
        except OSError:
            pass
    try:
        os.rmdir(instance)
    except OSError:
        pass


def answer(line):
    """One protocol line in, one reply out: the reply value is computed from the device's state."""
    words = line.split()
    if len(words) != 3 or words[0] not in ("B", "G"):
        return "ACK %s ERROR\n" % line.strip()
    device, code, value = words
    stick = base if device == "B" else grip
    result = "ERROR"
    if device == "G" and not grip_on:
        pass
    elif device == "B" and code == "AL":
        result = "1"
    elif device == "B" and code == "GC":
        result = "1" if grip_on else "0"
    elif device == "B" and code == "FW":
        result = args.firmware
    elif code in ("RX", "RY"):
        result = str(stick.read(code))
    elif device == "G" and code in ("AX", "AY"):
        result = str(stick.last["R" + code[1]])
    elif code in ("C1", "C2", "C3", "C4"):
        result = str(stick.calibration.get(int(code[1]) + 4, 0))
    elif code in ("C5", "C6", "C7", "C8") and value.lstrip("-").isdigit():
        stick.calibration[int(code[1])] = int(value)
        print("%s %s %s" % (device, code, value), flush=True)
        result = "0"
    elif device == "G" and code == "CL":
        stick.calibration.clear()
        result = "0"
    return "ACK %s %s I %s\n" % (device, code, result)


class Bootloader:
    """AVR109 as the Micro's bootloader speaks it: P, A hi lo, B hi lo F data, L, E; each answered CR."""

    def __init__(self):
        self.flash = bytearray()
        self.address = 0
        self.pending = bytearray()

    def feed(self, data):
        """Returns the reply bytes and whether the bootloader exited."""
        self.pending += data
        reply = bytearray()
        while self.pending:
            command = self.pending[0:1]
            if command in (b"P", b"L"):
                used = 1
            elif command == b"A":
                if len(self.pending) < 3:
                    break
                self.address = (self.pending[1] << 8 | self.pending[2]) * 2
                used = 3
            elif command == b"B":
                size = (self.pending[1] << 8 | self.pending[2]) if len(self.pending) >= 3 else 0
                if len(self.pending) < 4 + size:
                    break
                end = self.address + size
                if len(self.flash) < end:
                    self.flash += b"\xff" * (end - len(self.flash))
                self.flash[self.address:end] = self.pending[4:4 + size]
                self.address = end
                used = 4 + size
            elif command == b"E":
                with open(args.flash, "wb") as f:
                    f.write(self.flash)
                print("flash written: %d bytes to %s" % (len(self.flash), args.flash), flush=True)
                self.pending = bytearray()
                return bytes(reply + b"\r"), True
            else:
                reply += b"?"
                del self.pending[0:1]
                continue
            reply += b"\r"
            del self.pending[0:used]
        return bytes(reply), False


def main():
    global grip_on
    master, slave = os.openpty()
    tty.setraw(slave)
    # Our own descriptor of the terminal side stays open, so reads here never fail with EIO
    # between the program's opens.
    if os.path.lexists(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    plug_in()
    print("base plugged in at %s (%s)" % (args.path, os.ttyname(slave)), flush=True)
    text = b""
    bootloader = None
    inputs = [master, sys.stdin]
    while True:
        ready, _, _ = select.select(inputs, [], [], 0.01)
        if bootloader is None and termios.tcgetattr(master)[5] == termios.B1200:
            bootloader = Bootloader()
            text = b""
            print("1200-baud touch: bootloader", flush=True)
        if master in ready:
            data = os.read(master, 4096)
            if bootloader is not None:
                reply, done = bootloader.feed(data)
                os.write(master, reply)
                if done:
                    bootloader = None
            else:
                text += data
                while b"\n" in text:
                    line, text = text.split(b"\n", 1)
                    os.write(master, answer(line.decode(errors="replace")).encode())
        if sys.stdin in ready:
            command = sys.stdin.readline()
            if command.strip() == "quit" or command == "":
                return
            if command.strip() == "grip on":
                grip_on = True
            elif command.strip() == "grip off":
                grip_on = False
            elif command.strip() == "move":
                base.moving = grip.moving = True
            elif command.strip() == "rest":
                base.moving = grip.moving = False
            else:
                print("commands: grip on | grip off | move | rest | quit", flush=True)


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    main()
except KeyboardInterrupt:
    pass
finally:
    unplug()
