#!/usr/bin/python3
# STAND-IN, NOT THE REAL THING. This file pretends to be (1) one or more school lab units
# (PHYS, CHEM, BIO or ECO) and (2) a tiny BlueZ (org.bluez on D-Bus) that shows those units as
# Bluetooth LE devices. It exists only so the program can be run and tested on a machine with no
# unit attached: no real unit firmware and no real bluetoothd are involved.
#
# Each unit answers the frames that the library's Commands/BleCommands build, in the layouts its
# CommandTranslator/ResponseParser/Labs read, from values it computes: time-varying readings,
# factory and user memory (user writes are kept), accelerometer/conductometer ranges, and a
# logging session that adds one record per interval. The same unit is served two ways at once:
#   USB:       a pseudo-terminal linked as e.g. /dev/ttyUSB0 (raw, no echo);
#   Bluetooth: Device1 "PHYS-0001" under /org/bluez/hci0 with service ffe0 / characteristic ffe1;
#              frames are written with WriteValue, replies come back as PropertiesChanged(Value)
#              notifications of at most 20 bytes.
#
# Usage (as root for /dev links; the D-Bus part needs DBUS_SYSTEM_BUS_ADDRESS, a private bus):
#   lab_unit.py [SPEC ...] [--no-bluez] [--records N] [--usb-stop-after SEC] [--ready-file F] [-v]
#   SPEC = LAB[:USB_PATH[:BLE_NAME]]   LAB is PHYS, CHEM, BIO or ECO; "none" leaves a side out.
#   Defaults: SPEC "PHYS"; unit n (from 0) gets /dev/ttyUSB<n> and the name LAB-000<k>.
# Unplugging the USB side (every unit of this process): SIGUSR1 makes the units stop answering on
# USB and removes their /dev link (the program's reads then time out -> its unplug path);
# SIGUSR2 plugs them back in. --usb-stop-after SEC does the SIGUSR1 part by itself after SEC s.

import argparse
import math
import os
import signal
import struct
import sys
import termios
import time
import tty
from datetime import datetime

from gi.repository import GLib

LAB_TYPES = {"PHYS": 1, "CHEM": 2, "ECO": 3, "BIO": 4}
VERBOSE = False


def log(*args):
    print(time.strftime("%H:%M:%S"), "[lab_unit]", *args, file=sys.stderr, flush=True)


# ---------------------------------------------------------------------------------------------
# Frames: 0xAA, total length (LE u16), message type, arguments, CRC-16/MODBUS (LE) taken over the
# whole frame while its last two bytes are zero.

def crc16_modbus(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def make_frame(msg_type, payload=b""):
    n = len(payload) + 6
    frame = bytearray([0xAA, n & 0xFF, n >> 8, msg_type]) + bytes(payload) + b"\0\0"
    crc = crc16_modbus(frame)
    frame[-2], frame[-1] = crc & 0xFF, crc >> 8
    return bytes(frame)


def frame_ok(frame):
    if len(frame) < 6 or frame[0] != 0xAA or (frame[1] | frame[2] << 8) != len(frame):
        return False
    crc = crc16_modbus(frame[:-2] + b"\0\0")
    return frame[-2] == crc & 0xFF and frame[-1] == crc >> 8


class FrameAssembler:
    """Collects bytes into frames; drops garbage and partial frames left for more than 300 ms."""

    def __init__(self):
        self.buf = bytearray()
        self.last = 0.0

    def feed(self, data):
        now = time.monotonic()
        if self.buf and now - self.last > 0.3:
            self.buf.clear()
        self.last = now
        self.buf += data
        frames = []
        while self.buf:
            if self.buf[0] != 0xAA:
                del self.buf[0]
                continue
            if len(self.buf) < 3:
                break
            n = self.buf[1] | self.buf[2] << 8
            if n < 6 or n > 600:
                del self.buf[0]
                continue
            if len(self.buf) < n:
                break
            candidate = bytes(self.buf[:n])
            if frame_ok(candidate):
                frames.append(candidate)
                del self.buf[:n]
            else:
                del self.buf[0]
        return frames


# ---------------------------------------------------------------------------------------------
# The unit

# Factory config memory: 19 LE floats from offset 32, in the library's FactorySettings order.
FACTORY_NAMES = ["k_Channel0", "delta_Channel0", "k_Channel1", "delta_Channel1", "k1_Channel2",
                 "delta1_Channel2", "k2_Channel2", "delta2_Channel2", "pointT_Channel2",
                 "k1_Channel3", "delta1_Channel3", "delta_LightSensor", "delta_HumiditySensor",
                 "delta_ToutSensor", "delta_AbsolutePressureSensor", "k2_Channel3",
                 "delta2_Channel3", "k3_Channel3", "delta3_Channel3"]

# Temperature sensors read a raw value turned into degrees by two factory lines switched at
# pointT (continuous there: 1.02 * 25 - 0.5 = 25).
TEMP_FACTORY = {"k1_Channel2": 1.0, "delta1_Channel2": 0.0, "k2_Channel2": 1.02,
                "delta2_Channel2": -0.5, "pointT_Channel2": 25.0}
# pH electrode: about -59.16 mV per pH unit and 0 mV at pH 7; the factory line works in mV
# (pH = mV * k + delta). Live frames carry volts (the library scales k by 1000 there), archive
# records carry millivolts.
PH_FACTORY = {"k_Channel0": -1 / 59.16, "delta_Channel0": 7.0}

FACTORY = {
    "PHYS": {"k_Channel0": 1.002, "delta_Channel0": -0.003,   # voltmeter, V
             "k_Channel1": 0.998, "delta_Channel1": 0.001,    # ammeter, A
             "k1_Channel3": 1.0, "delta1_Channel3": 0.0,      # teslameter, mT
             "delta_AbsolutePressureSensor": 0.8, **TEMP_FACTORY},
    "CHEM": {**PH_FACTORY, **TEMP_FACTORY,
             # conductometer: one line per range K1, K10, K100 (K0 reads raw)
             "k1_Channel3": 1.0, "delta1_Channel3": 0.0, "k2_Channel3": 10.0,
             "delta2_Channel3": 0.0, "k3_Channel3": 100.0, "delta3_Channel3": 0.0},
    "BIO": {**PH_FACTORY, **TEMP_FACTORY, "delta_LightSensor": 2.0,
            "delta_HumiditySensor": 0.5, "delta_ToutSensor": -0.3},
    "ECO": {**TEMP_FACTORY},
}

# User memory (108 bytes): 12-byte slots (k float, delta float, step byte) and lone deltas.
USER_SLOTS = {"PHYS": [0, 12, 24, 36], "CHEM": [0, 12], "BIO": [0, 12], "ECO": []}
USER_PAIRS = {"CHEM": [24, 32, 40]}   # conductivity k/delta pairs for K1, K10, K100

MODULE_FLAGS = {"PHYS": 0x09, "CHEM": 0x00, "BIO": 0x06, "ECO": 0x0E}  # accel|light|hum|press
ACCEL_LSB_G = [6.4e-5, 1.28e-4, 2.56e-4, 5.12e-4]   # g per count at M2G, M4G, M8G, M16G


def wave(t, period, phase=0.0):
    return math.sin(2 * math.pi * t / period + phase)


class LabUnit:
    def __init__(self, lab, index, records):
        self.lab = lab
        self.index = index
        self.serial = 240000 + LAB_TYPES[lab] * 1000 + index + 1
        self.t0 = time.monotonic()
        self.config = bytearray(128)
        fac = {name: 0.0 for name in FACTORY_NAMES}
        fac.update({"k_Channel0": 1.0, "k_Channel1": 1.0, "k1_Channel3": 1.0})
        fac.update(FACTORY[lab])
        self.factory = fac
        for i, name in enumerate(FACTORY_NAMES):
            struct.pack_into("<f", self.config, 32 + 4 * i, fac[name])
        self.user = bytearray(108)
        for off in USER_SLOTS[lab]:
            struct.pack_into("<ffB", self.user, off, 1.0, 0.0, 1)
        for off in USER_PAIRS.get(lab, []):
            struct.pack_into("<ff", self.user, off, 1.0, 0.0)
        self.accel_mode = 0                          # M2G
        self.cond_mode = 1 if lab == "CHEM" else 0   # K1
        # archive / logging session
        self.arch_interval = 1000
        self.arch_count = records
        self.arch_status = 0                         # 0 Empty, 1 Processing, 3 Done
        self.arch_date = None
        self.arch_records = []
        self.arch_next = None                        # monotonic time of the next record

    def name(self):
        return "%s#%d" % (self.lab, self.index)

    # --- readings ------------------------------------------------------------------------
    def readings(self, t):
        """Physical values at t seconds after start (slow sines, all in plausible ranges)."""
        v = {"tout": 22.5 + 1.0 * wave(t, 300), "temp": 24.0 + 3.0 * wave(t, 120)}
        if self.lab == "PHYS":
            v.update(volt=3.0 + 2.0 * wave(t, 20), amp=0.25 + 0.1 * wave(t, 20, 1.0),
                     tesla=1.5 + 1.0 * wave(t, 15), press=1013.0 + 2.0 * wave(t, 300),
                     ax=0.02 * wave(t, 7), ay=0.02 * wave(t, 9, 0.5), az=1.0 + 0.01 * wave(t, 3))
        elif self.lab == "CHEM":
            v.update(ph=6.5 + 2.0 * wave(t, 60), cond=800.0 + 200.0 * wave(t, 45))
        elif self.lab == "BIO":
            v.update(ph=6.5 + 2.0 * wave(t, 60), temp=25.0 + 2.0 * wave(t, 100),
                     light=400.0 + 150.0 * wave(t, 30), hum=45.0 + 5.0 * wave(t, 80))
        else:
            v.update(light=400.0 + 150.0 * wave(t, 30), hum=45.0 + 5.0 * wave(t, 80),
                     press=1013.0 + 2.0 * wave(t, 300))
        return v

    def raw_temp(self, deg):
        f = self.factory
        if deg < f["pointT_Channel2"]:
            return (deg - f["delta1_Channel2"]) / f["k1_Channel2"]
        return (deg - f["delta2_Channel2"]) / f["k2_Channel2"]

    def record(self, t, archive):
        """The 64-byte record (live frames carry its first 48 bytes from frame byte 4)."""
        f = self.factory
        v = self.readings(t)
        r = bytearray(64)
        r[0] = MODULE_FLAGS[self.lab]
        r[1] = self.cond_mode
        struct.pack_into("<h", r, 8, round((v["tout"] - f["delta_ToutSensor"]) * 100))
        ch = [0.0, 0.0, self.raw_temp(v["temp"]), 0.0]
        if "ph" in v:
            mv = (v["ph"] - f["delta_Channel0"]) / f["k_Channel0"]
            ch[0] = mv if archive else mv / 1000.0
        if self.lab == "PHYS":
            ch[0] = (v["volt"] - f["delta_Channel0"]) / f["k_Channel0"]
            ch[1] = (v["amp"] - f["delta_Channel1"]) / f["k_Channel1"]
            ch[3] = (v["tesla"] - f["delta1_Channel3"]) / f["k1_Channel3"]
            lsb = ACCEL_LSB_G[self.accel_mode]
            for off, g in ((28, v["ax"]), (30, v["ay"]), (32, v["az"])):
                struct.pack_into("<h", r, off, max(-32768, min(32767, round(g / lsb))))
            r[34] = self.accel_mode
        if self.lab == "CHEM":
            k, d = {1: ("k1", "delta1"), 2: ("k2", "delta2"), 3: ("k3", "delta3")}.get(
                self.cond_mode, (None, None))
            ch[3] = v["cond"] if k is None else (v["cond"] - f[d + "_Channel3"]) / f[k + "_Channel3"]
        struct.pack_into("<ffff", r, 12, *ch)
        if "light" in v:
            struct.pack_into("<f", r, 36, v["light"] - f["delta_LightSensor"])
        if "hum" in v:
            struct.pack_into("<H", r, 40, round((v["hum"] - f["delta_HumiditySensor"]) * 100))
        if "press" in v:
            struct.pack_into("<f", r, 44, v["press"] - f["delta_AbsolutePressureSensor"])
        return bytes(r)

    def now(self):
        return time.monotonic() - self.t0

    # --- logging session ------------------------------------------------------------------
    def tick(self):
        """Adds the records that are due (each one from the readings at its own moment)."""
        if self.arch_status != 1:
            return
        while self.arch_next is not None and time.monotonic() >= self.arch_next:
            self.arch_records.append(self.record(self.arch_next - self.t0, archive=True))
            log(self.name(), "archive record %d/%d" % (len(self.arch_records), self.arch_count))
            self.arch_next += self.arch_interval / 1000.0
            if len(self.arch_records) >= self.arch_count:
                self.arch_status, self.arch_next = 3, None
                log(self.name(), "logging session done")

    def archive_record(self, i):
        return self.arch_records[i] if i < len(self.arch_records) else bytes(64)

    # --- request -> reply -----------------------------------------------------------------
    def handle(self, req):
        msg = req[3]
        a = req[4:-2]
        if msg == 0x01:
            body = struct.pack("<BBIBBBB", 1, 2, self.serial, LAB_TYPES[self.lab], 1, 0, 0)
            return make_frame(0x01, body)
        if msg == 0x32 and len(a) == 4:
            off, ln = struct.unpack("<HH", a)
            n = max(0, ln - 4)
            data = bytes(self.config[off:off + n]).ljust(n, b"\0")
            return make_frame(0x32, a + data)
        if msg == 0x41 and len(a) == 2:
            off, ln = a
            n = max(0, ln - 4)
            if off + n > len(self.user):
                return make_frame(0xFF)
            return make_frame(0x41, a + bytes(self.user[off:off + n]))
        if msg == 0x40 and len(a) >= 2 and len(a) == 2 + a[1]:
            off, n = a[0], a[1]
            if off + n > len(self.user):
                return make_frame(0xFF)
            self.user[off:off + n] = a[2:]
            log(self.name(), "user data written at %d: %s" % (off, a[2:].hex()))
            return make_frame(0x40)
        if msg == 0x11 and len(a) >= 1:
            if a[0] == 0x00:
                return make_frame(0x11, self.record(self.now(), archive=False)[:48])
            if a[0] == 0x01 and len(a) == 3 and a[1] <= 3 and a[2] <= 3:
                self.accel_mode, self.cond_mode = a[1], a[2]
                log(self.name(), "ranges: accelerometer %d, conductometer %d" % (a[1], a[2]))
                return make_frame(0x11)
        if msg == 0x20 and len(a) >= 1:
            if a[0] == 0x00 and len(a) == 1:
                self.tick()
                d = self.arch_date or datetime.now().replace(microsecond=0)
                body = struct.pack("<IBBB6B", self.arch_interval, self.arch_count,
                                   self.arch_status, 0, d.year - 2000, d.month, d.day,
                                   d.hour, d.minute, d.second)
                return make_frame(0x20, body)
            if a[0] == 0x01 and len(a) == 12:
                interval, count = struct.unpack_from("<IB", a, 1)
                y, mo, day, h, mi, s = a[6:12]
                try:
                    date = datetime(2000 + y, mo, day, h, mi, s)
                except ValueError:
                    return make_frame(0xFF)
                if interval == 0 or count == 0:
                    return make_frame(0xFF)
                self.arch_interval, self.arch_count, self.arch_date = interval, count, date
                self.arch_records, self.arch_status = [], 1
                self.arch_next = time.monotonic()
                log(self.name(), "logging session: %d records every %d ms" % (count, interval))
                self.tick()
                return make_frame(0x20)
        if msg == 0x21:
            if len(a) == 2:                      # USB form: whole records
                start, count = a
                return make_frame(0x21, a + b"".join(self.archive_record(start + i)
                                                     for i in range(count)))
            if len(a) == 3:                      # Bluetooth form: part of one record
                idx, off, size = a
                part = self.archive_record(idx)[off:off + size].ljust(size, b"\0")
                return make_frame(0x21, a + part)
        return make_frame(0xFF)

    def answer(self, req, via):
        reply = self.handle(req)
        if VERBOSE:
            log(self.name(), via, "<", req.hex(), ">", reply.hex())
        return reply


# ---------------------------------------------------------------------------------------------
# USB side: a pseudo-terminal, its slave linked as e.g. /dev/ttyUSB0

class UsbPort:
    def __init__(self, unit, path):
        self.unit, self.path = unit, path
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave, termios.TCSANOW)         # raw, no echo
        os.set_blocking(self.master, False)
        self.pts = os.ttyname(self.slave)
        self.frames = FrameAssembler()
        self.plugged = False
        GLib.io_add_watch(self.master, GLib.IO_IN, self.on_input)
        self.plug()

    def plug(self):
        if os.path.islink(self.path):
            os.unlink(self.path)
        os.symlink(self.pts, self.path)
        self.plugged = True
        log(self.unit.name(), "USB on", self.path, "->", self.pts)

    def unlink(self):
        if os.path.islink(self.path) and os.readlink(self.path) == self.pts:
            os.unlink(self.path)

    def unplug(self):
        self.unlink()
        self.plugged = False
        log(self.unit.name(), "USB unplugged (not answering)", self.path)

    def on_input(self, fd, cond):
        try:
            data = os.read(fd, 4096)
        except BlockingIOError:
            return True
        if not self.plugged:
            return True
        for req in self.frames.feed(data):
            reply = self.unit.answer(req, "usb")
            view = memoryview(reply)
            while view:
                try:
                    view = view[os.write(self.master, view):]
                except BlockingIOError:
                    time.sleep(0.001)
        return True


# ---------------------------------------------------------------------------------------------
# Bluetooth side: a minimal BlueZ on D-Bus (org.bluez, ObjectManager at /, adapter hci0)

def start_bluez(units_with_names):
    import dbus
    import dbus.service
    from dbus.mainloop.glib import DBusGMainLoop

    DBusGMainLoop(set_as_default=True)
    bus = dbus.SystemBus()     # DBUS_SYSTEM_BUS_ADDRESS: the private bus of run-env.sh
    PROPS = "org.freedesktop.DBus.Properties"
    OM = "org.freedesktop.DBus.ObjectManager"
    ADAPTER, DEVICE = "org.bluez.Adapter1", "org.bluez.Device1"
    SERVICE, CHAR = "org.bluez.GattService1", "org.bluez.GattCharacteristic1"
    LAB_SERVICE = "0000ffe0-0000-1000-8000-00805f9b34fb"
    LAB_CHAR = "0000ffe1-0000-1000-8000-00805f9b34fb"
    exported = {}              # path -> BzObject, what GetManagedObjects lists

    def error(name, text):
        return dbus.DBusException(text, name="org.bluez.Error." + name)

    class BzObject(dbus.service.Object):
        iface = None

        def __init__(self, path, props):
            dbus.service.Object.__init__(self, bus, path)
            self.path, self.props = path, props
            exported[path] = self
            root.InterfacesAdded(path, {self.iface: props})

        def drop(self):
            exported.pop(self.path, None)
            root.InterfacesRemoved(self.path, [self.iface])
            self.remove_from_connection()

        def set(self, name, value):
            self.props[name] = value
            self.PropertiesChanged(self.iface, {name: value}, [])

        @dbus.service.method(PROPS, in_signature="ss", out_signature="v")
        def Get(self, iface, name):
            if iface != self.iface or name not in self.props:
                raise dbus.DBusException("No such property " + name,
                                         name="org.freedesktop.DBus.Error.InvalidArgs")
            return self.props[name]

        @dbus.service.method(PROPS, in_signature="s", out_signature="a{sv}")
        def GetAll(self, iface):
            return self.props if iface == self.iface else {}

        @dbus.service.method(PROPS, in_signature="ssv")
        def Set(self, iface, name, value):
            if iface == self.iface and name == "Alias":
                self.set(name, dbus.String(value))
                return
            raise dbus.DBusException("Property is read-only",
                                     name="org.freedesktop.DBus.Error.PropertyReadOnly")

        @dbus.service.signal(PROPS, signature="sa{sv}as")
        def PropertiesChanged(self, iface, changed, invalidated):
            pass

    class Root(dbus.service.Object):
        @dbus.service.method(OM, out_signature="a{oa{sa{sv}}}")
        def GetManagedObjects(self):
            return {p: {o.iface: o.props} for p, o in exported.items()}

        @dbus.service.signal(OM, signature="oa{sa{sv}}")
        def InterfacesAdded(self, path, interfaces):
            pass

        @dbus.service.signal(OM, signature="oas")
        def InterfacesRemoved(self, path, interfaces):
            pass

    class Characteristic(BzObject):
        iface = CHAR

        def __init__(self, device, service):
            self.device, self.notify_clients = device, set()
            BzObject.__init__(self, service.path + "/char000d", {
                "UUID": dbus.String(LAB_CHAR), "Service": dbus.ObjectPath(service.path),
                "Value": dbus.Array([], signature="y"), "Notifying": dbus.Boolean(False),
                "Flags": dbus.Array(["read", "write-without-response", "write", "notify"], signature="s")})

        def notify(self, data):
            # the unit's reply, as notifications of at most 20 bytes
            for i in range(0, len(data), 20):
                self.set("Value", dbus.Array(data[i:i + 20], signature="y"))
            return False

        @dbus.service.method(CHAR, in_signature="a{sv}", out_signature="ay")
        def ReadValue(self, options):
            return self.props["Value"]

        @dbus.service.method(CHAR, in_signature="aya{sv}")
        def WriteValue(self, value, options):
            if not self.device.props["Connected"]:
                raise error("Failed", "Not connected")
            for req in self.device.frames.feed(bytes(value)):
                reply = self.device.unit.answer(req, "ble")
                if self.notify_clients:
                    GLib.idle_add(self.notify, reply)

        @dbus.service.method(CHAR, sender_keyword="sender")
        def StartNotify(self, sender=None):
            if sender in self.notify_clients:     # what BlueZ answers a client already notifying
                raise error("Failed", "Already notifying")
            self.notify_clients.add(sender)
            self.set("Notifying", dbus.Boolean(True))

        @dbus.service.method(CHAR, sender_keyword="sender")
        def StopNotify(self, sender=None):
            if sender not in self.notify_clients:
                raise error("Failed", "No notify session started")
            self.client_gone(sender)

        def client_gone(self, sender):
            self.notify_clients.discard(sender)
            if not self.notify_clients and self.props["Notifying"]:
                self.set("Notifying", dbus.Boolean(False))

    class Service(BzObject):
        iface = SERVICE

        def __init__(self, device):
            BzObject.__init__(self, device.path + "/service000c", {
                "UUID": dbus.String(LAB_SERVICE), "Primary": dbus.Boolean(True),
                "Device": dbus.ObjectPath(device.path), "Includes": dbus.Array([], signature="o")})

    class Device(BzObject):
        iface = DEVICE

        def __init__(self, unit, name, address):
            self.unit, self.gatt, self.frames = unit, [], FrameAssembler()
            BzObject.__init__(self, adapter.path + "/dev_" + address.replace(":", "_"), {
                "Address": dbus.String(address), "AddressType": dbus.String("public"),
                "Name": dbus.String(name), "Alias": dbus.String(name),
                "Paired": dbus.Boolean(False), "Trusted": dbus.Boolean(False),
                "Blocked": dbus.Boolean(False), "LegacyPairing": dbus.Boolean(False),
                "Connected": dbus.Boolean(False), "ServicesResolved": dbus.Boolean(False),
                "RSSI": dbus.Int16(-60), "Adapter": dbus.ObjectPath(adapter.path),
                "UUIDs": dbus.Array([LAB_SERVICE], signature="s")})

        def resolve_services(self):
            if self.props["Connected"] and not self.gatt:
                service = Service(self)
                self.gatt = [service, Characteristic(self, service)]
                self.set("ServicesResolved", dbus.Boolean(True))
            return False

        @dbus.service.method(DEVICE)
        def Connect(self):
            if not self.props["Connected"]:
                log(self.unit.name(), "Bluetooth connected:", self.props["Name"])
                self.set("Connected", dbus.Boolean(True))
                GLib.timeout_add(100, self.resolve_services)

        @dbus.service.method(DEVICE)
        def Disconnect(self):
            if self.props["Connected"]:
                self.set("ServicesResolved", dbus.Boolean(False))
                for obj in reversed(self.gatt):
                    obj.drop()
                self.gatt = []
                self.set("Connected", dbus.Boolean(False))
                log(self.unit.name(), "Bluetooth disconnected:", self.props["Name"])

        @dbus.service.method(DEVICE)
        def Pair(self):
            raise error("NotSupported", "Operation is not supported")

        @dbus.service.method(DEVICE)
        def CancelPairing(self):
            raise error("DoesNotExist", "Does Not Exist")

    class Adapter(BzObject):
        iface = ADAPTER

        def __init__(self):
            self.discovering = set()
            self.devices = {}                        # unit -> Device while it is listed
            BzObject.__init__(self, "/org/bluez/hci0", {
                "Address": dbus.String("00:1A:7D:DA:71:00"), "AddressType": dbus.String("public"),
                "Name": dbus.String("stub-hci0"), "Alias": dbus.String("stub-hci0"),
                "Class": dbus.UInt32(0), "Powered": dbus.Boolean(True),
                "Discoverable": dbus.Boolean(False), "DiscoverableTimeout": dbus.UInt32(180),
                "Pairable": dbus.Boolean(False), "PairableTimeout": dbus.UInt32(0),
                "Discovering": dbus.Boolean(False), "UUIDs": dbus.Array([], signature="s"),
                "Modalias": dbus.String("usb:v1D6Bp0246d0542")})

        def show_units(self):
            """Lists every unit not listed yet (found in range)."""
            for unit, name in units_with_names:
                if unit not in self.devices:
                    address = "00:1A:7D:DA:%02X:%02X" % (LAB_TYPES[unit.lab], unit.index + 1)
                    self.devices[unit] = Device(unit, name, address)

        @dbus.service.method(ADAPTER, sender_keyword="sender")
        def StartDiscovery(self, sender=None):
            if sender in self.discovering:
                raise error("InProgress", "Operation already in progress")
            self.discovering.add(sender)
            if not self.props["Discovering"]:
                self.set("Discovering", dbus.Boolean(True))
            self.show_units()

        @dbus.service.method(ADAPTER, sender_keyword="sender")
        def StopDiscovery(self, sender=None):
            if sender not in self.discovering:
                raise error("Failed", "No discovery started")
            self.client_gone(sender)

        def client_gone(self, sender):
            self.discovering.discard(sender)
            if not self.discovering and self.props["Discovering"]:
                self.set("Discovering", dbus.Boolean(False))

        @dbus.service.method(ADAPTER, in_signature="o")
        def RemoveDevice(self, path):
            for unit, dev in list(self.devices.items()):
                if dev.path == path:
                    dev.Disconnect()
                    dev.drop()
                    del self.devices[unit]
                    return
            raise error("DoesNotExist", "Does Not Exist")

        @dbus.service.method(ADAPTER, in_signature="a{sv}")
        def SetDiscoveryFilter(self, filt):
            pass

        @dbus.service.method(ADAPTER, out_signature="as")
        def GetDiscoveryFilters(self):
            return dbus.Array(["UUIDs", "RSSI", "Transport", "DuplicateData"], signature="s")

    def name_owner_changed(name, old, new):
        if name.startswith(":") and not new:      # a client left the bus
            adapter.client_gone(name)
            for dev in adapter.devices.values():
                for obj in dev.gatt:
                    if isinstance(obj, Characteristic):
                        obj.client_gone(name)

    root = Root(bus, "/")
    adapter = Adapter()
    adapter.show_units()                          # known devices are listed from the start
    bus.add_signal_receiver(name_owner_changed, "NameOwnerChanged", "org.freedesktop.DBus",
                            "org.freedesktop.DBus", "/org/freedesktop/DBus")
    bus_name = dbus.service.BusName("org.bluez", bus, do_not_queue=True)
    for unit, name in units_with_names:
        log(unit.name(), "Bluetooth device", name)
    return bus_name


# ---------------------------------------------------------------------------------------------

def main():
    global VERBOSE
    p = argparse.ArgumentParser(description="Stand-in for lab units (USB pty + BlueZ on D-Bus)")
    p.add_argument("specs", nargs="*", default=["PHYS"], metavar="LAB[:USB_PATH[:BLE_NAME]]")
    p.add_argument("--no-bluez", action="store_true", help="serve USB only, no D-Bus")
    p.add_argument("--records", type=int, default=16, help="archive size reported before a session")
    p.add_argument("--usb-stop-after", type=float, metavar="SEC", help="unplug USB after SEC s")
    p.add_argument("--ready-file", help="file written once everything is served")
    p.add_argument("-v", "--verbose", action="store_true", help="log every frame")
    args = p.parse_args()
    VERBOSE = args.verbose

    units, ports, ble, per_lab = [], [], [], {}
    for i, spec in enumerate(args.specs):
        parts = spec.split(":")
        lab = parts[0].upper()
        if lab not in LAB_TYPES or len(parts) > 3:
            p.error("bad unit %r (LAB is one of %s)" % (spec, ", ".join(LAB_TYPES)))
        per_lab[lab] = per_lab.get(lab, 0) + 1
        usb = parts[1] if len(parts) > 1 and parts[1] else "/dev/ttyUSB%d" % i
        name = parts[2] if len(parts) > 2 and parts[2] else "%s-%04d" % (lab, per_lab[lab])
        unit = LabUnit(lab, i, args.records)
        units.append(unit)
        if usb.lower() != "none":
            if os.path.exists(usb):    # a live link of another process, or a real device
                p.error("%s is in use (-> %s); remove it if it is stale"
                        % (usb, os.path.realpath(usb)))
            ports.append(UsbPort(unit, usb))
        if name.lower() != "none" and not args.no_bluez:
            ble.append((unit, name))

    if ble:
        if not os.environ.get("DBUS_SYSTEM_BUS_ADDRESS"):
            p.error("DBUS_SYSTEM_BUS_ADDRESS is not set: start a private bus (see run-env.sh) "
                    "or use --no-bluez")
        bus_name = start_bluez(ble)   # noqa: F841 (keeps the name owned)

    loop = GLib.MainLoop()

    def tick():
        for u in units:
            u.tick()
        return True

    def unplug():
        for port in ports:
            if port.plugged:
                port.unplug()
        return False

    def plug():
        for port in ports:
            if not port.plugged:
                port.plug()
        return False

    GLib.timeout_add(50, tick)
    GLib.unix_signal_add(GLib.PRIORITY_DEFAULT, signal.SIGUSR1, lambda: unplug() or True)
    GLib.unix_signal_add(GLib.PRIORITY_DEFAULT, signal.SIGUSR2, lambda: plug() or True)
    for sig in (signal.SIGINT, signal.SIGTERM, signal.SIGHUP):
        GLib.unix_signal_add(GLib.PRIORITY_DEFAULT, sig, loop.quit)
    if args.usb_stop_after is not None:
        GLib.timeout_add(int(args.usb_stop_after * 1000), unplug)
    if args.ready_file:
        with open(args.ready_file, "w") as f:
            f.write("%d\n" % os.getpid())
    log("ready, pid", os.getpid())
    try:
        loop.run()
    finally:
        for port in ports:
            port.unlink()
        log("stopped")
        os._exit(0)


if __name__ == "__main__":
    main()
