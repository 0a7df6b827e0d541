#!/usr/bin/env python3
"""Writes the blank placeholder art into art/, packed under the resource names the code asks for.

The real art is not part of this source. Each placeholder is written in its loader's own format
with only what the loaders and their later users need: named skeletons in rest pose, a few boxes
of mesh, rest-pose clips of the required names and lengths, blank images and short silent sounds.

    Kaiju.Project.Asset.00-07.gz     Mothra (MOTHRA02), larva (LARVA001, skin, icon, impact WAV), 3 shared calls
    Kaiju.Project.Rodan.00-35.gz     Rodan: AnimationManifest.json, 8 attack WAVs, roar, RDNANM01, RODANR01, 24 PNGs
    Kaiju.Project.Anguirus.00-08.gz  Anguirus: ANGANM01, ANGRIG01, 3 roars, ANGGAIT1, 3 PNGs
    ShowaAnguirus1955.Attacks        Anguirus balance and attack profiles (ANGATK06), raw
    Godzilla_*.mp3                   Godzilla's battle music, roars, step and White Heat sounds, raw

Each .gz is the file gzipped with mtime 0 and no file name. The gzip resources are listed with
byte count and SHA-256 in src/KaijuProject/Unified/{KaijuResources,RodanResourceManifest,
AnguirusResourceManifest}.cs; this script patches those two numbers in place (names, paths and
cache tags stay). src/KaijuProject.csproj embeds every file in art/ except *.py and *.md under
its file name.

To remake: python3 art/make_placeholders.py  (python3 standard library, oggenc from vorbis-tools
and lame on PATH). Output is deterministic: fixed Ogg serials, fixed encoder options, no dates.
"""
import gzip
import hashlib
import json
import math
import os
import re
import struct
import subprocess
import sys
import tempfile
import zlib

ART = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(ART)
UNIFIED = os.path.join(ROOT, 'src', 'KaijuProject', 'Unified')


class Writer:
    """Little-endian binary writer, as BinaryReader reads it."""

    def __init__(self, magic=b''):
        self.b = bytearray(magic)

    def i32(self, *values):
        self.b += struct.pack('<%di' % len(values), *values)
        return self

    def f32(self, *values):
        self.b += struct.pack('<%df' % len(values), *values)
        return self

    def flag(self, value):
        self.b += b'\x01' if value else b'\x00'
        return self

    def name(self, text):
        """int32 byte length, then UTF-8."""
        data = text.encode('utf-8')
        return self.i32(len(data)).raw(data)

    def dotnet(self, text):
        """BinaryWriter.Write(string): 7-bit encoded length, then UTF-8."""
        data = text.encode('utf-8')
        n = len(data)
        while n >= 0x80:
            self.b.append((n & 0x7F) | 0x80)
            n >>= 7
        self.b.append(n)
        return self.raw(data)

    def raw(self, data):
        self.b += data
        return self

    def bytes(self):
        return bytes(self.b)


def translation(t):
    """Row-major 4x4 translation matrix, [row, column] order."""
    return (1, 0, 0, t[0], 0, 1, 0, t[1], 0, 0, 1, t[2], 0, 0, 0, 1)


def sub(a, b):
    return tuple(x - y for x, y in zip(a, b))


def neg(a):
    return tuple(-x for x in a)


class Skeleton:
    """Bones in file order with model-space rest positions and no rotation."""

    def __init__(self):
        self.names, self.parents, self.model = [], [], []

    def add(self, name, parent, position):
        self.names.append(name)
        self.parents.append(-1 if parent is None else self.names.index(parent))
        self.model.append(tuple(float(x) for x in position))

    def index(self, name):
        return self.names.index(name)

    def local(self, i):
        p = self.parents[i]
        return self.model[i] if p < 0 else sub(self.model[i], self.model[p])


class Mesh:
    """Boxes, each skinned with full weight to one bone."""
    QUADS = ((0, 4, 6, 2), (1, 3, 7, 5), (0, 1, 5, 4), (2, 6, 7, 3), (0, 2, 3, 1), (4, 5, 7, 6))

    def __init__(self):
        self.vertices, self.triangles = [], []  # vertex: (position, normal, uv, bone)

    def vertex(self, position, normal, uv, bone):
        self.vertices.append((tuple(float(x) for x in position), normal, uv, bone))
        return len(self.vertices) - 1

    def box(self, bone, center, size, uv=(0.5, 0.5)):
        first = len(self.vertices)
        for corner in range(8):
            sign = [1 if corner >> axis & 1 else -1 for axis in range(3)]
            position = [center[a] + sign[a] * size[a] / 2 for a in range(3)]
            k = 1 / math.sqrt(3)
            self.vertex(position, (sign[0] * k, sign[1] * k, sign[2] * k), uv, bone)
        for a, b, c, d in self.QUADS:
            self.triangles += [first + a, first + b, first + c, first + a, first + c, first + d]

    def bounds(self):
        points = [v[0] for v in self.vertices]
        return tuple(min(p[a] for p in points) for a in range(3)), tuple(max(p[a] for p in points) for a in range(3))


# ---------------------------------------------------------------------------------------------
# Media

def png(width, height, rgb):
    """Blank 8-bit RGB PNG of one colour."""
    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data) & 0xFFFFFFFF)
    row = b'\x00' + bytes(rgb) * width
    raw = row * height
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0)) +
            chunk(b'IDAT', zlib.compress(raw, 9)) + chunk(b'IEND', b''))


def wav(seconds, rate=44100):
    """Canonical 44-byte-header mono 16-bit PCM WAV of silence."""
    data = bytes(2 * int(round(seconds * rate)))
    return (b'RIFF' + struct.pack('<I', 36 + len(data)) + b'WAVEfmt ' +
            struct.pack('<IHHIIHH', 16, 1, 1, rate, rate * 2, 2, 16) + b'data' + struct.pack('<I', len(data)) + data)


def encode(command, source, suffix):
    """Runs an encoder on a WAV file; IN and OUT in the command stand for the two paths."""
    with tempfile.TemporaryDirectory() as folder:
        paths = {'IN': os.path.join(folder, 'in.wav'), 'OUT': os.path.join(folder, 'out' + suffix)}
        with open(paths['IN'], 'wb') as f:
            f.write(source)
        subprocess.run([paths.get(x, x) for x in command], check=True, stdout=subprocess.DEVNULL)
        with open(paths['OUT'], 'rb') as f:
            return f.read()


def ogg(seconds, serial):
    """Silent mono Ogg Vorbis, 44.1 kHz, with a fixed stream serial."""
    return encode(['oggenc', '--quiet', '-q', '0', '-s', str(serial), '-o', 'OUT', 'IN'], wav(seconds), '.ogg')


def mp3(seconds):
    """Silent mono MPEG-1 Layer III, 44.1 kHz, 32 kbit/s CBR."""
    return encode(['lame', '--quiet', '-m', 'm', '-b', '32', '--cbr', '--resample', '44.1', 'IN', 'OUT'], wav(seconds), '.mp3')


# ---------------------------------------------------------------------------------------------
# Mothra 1961 (MOTHRA02, Mothra1961/Flight/MothraAssets.cs)

def mothra():
    s = Skeleton()
    s.add('Root', None, (0, 0, 0))
    s.add('Body', 'Root', (0, 10, 0))
    s.add('Thorax', 'Body', (0, 10, 4))
    s.add('Neck', 'Thorax', (0, 10, 9))
    s.add('Head', 'Neck', (0, 10, 14))
    for side, x in (('L', -1), ('R', 1)):
        s.add('Eye.' + side, 'Head', (3 * x, 11, 16))
        s.add('Palp.' + side, 'Head', (1 * x, 8, 18))
        for k in range(8):
            s.add('Antenna.%s.%02d' % (side, k + 1), 'Head' if k == 0 else 'Antenna.%s.%02d' % (side, k),
                  ((2 + 1.5 * k) * x, 12 + 1.5 * k, 16 + 1.5 * k))
    for k in range(9):
        s.add('Abdomen.%02d' % (k + 1), 'Thorax' if k == 0 else 'Abdomen.%02d' % k, (0, 10 - 0.5 * k, -1 - 4 * k))
    s.add('Abdomen.Tip', 'Abdomen.09', (0, 5.5, -36))
    wings = {'fore': ((4, 12, 6), (20, 12, 6), (40, 12, 5), (64, 12, 4)),
             'hind': ((4, 11, 0), (16, 11, -4), (30, 11, -8), (46, 11, -12))}
    for pair in ('fore', 'hind'):
        for side, x in (('L', -1), ('R', 1)):
            joints = [(p[0] * x, p[1], p[2]) for p in wings[pair]]
            for k in range(3):
                s.add('Wing.%s.%s.%02d' % (pair, side, k + 1), 'Thorax' if k == 0 else 'Wing.%s.%s.%02d' % (pair, side, k), joints[k])
            s.add('WingTip.%s.%s' % (pair, side), 'Wing.%s.%s.03' % (pair, side), joints[3])
            for k in range(3):
                s.add('Edge.%s.%s.%02d' % (pair, side, k + 1), 'Wing.%s.%s.%02d' % (pair, side, k + 1),
                      (joints[k][0], joints[k][1], joints[k][2] - 10))
    for n, z in ((1, 8), (2, 4), (3, 0)):
        for side, x in (('L', -1), ('R', 1)):
            leg = 'Leg.%s.%d.' % (side, n)
            s.add(leg + 'Coxa', 'Thorax', (2 * x, 7, z))
            s.add(leg + 'Femur', leg + 'Coxa', (5 * x, 6, z))
            s.add(leg + 'Tibia', leg + 'Femur', (8 * x, 3.5, z))
            for k in range(5):
                s.add(leg + 'Tarsus%02d' % (k + 1), leg + ('Tibia' if k == 0 else 'Tarsus%02d' % k),
                      ((9 + 0.5 * k) * x, 2 - 0.5 * k, z))
    assert len(s.names) == 111 and len(set(s.names)) == 111

    m = Mesh()
    m.box(s.index('Thorax'), (0, 10, 4), (10, 10, 10))
    m.box(s.index('Head'), (0, 10, 15), (6, 6, 6))
    for k in range(9):
        p = s.model[s.index('Abdomen.%02d' % (k + 1))]
        m.box(s.index('Abdomen.%02d' % (k + 1)), (0, p[1], p[2] - 2), (8 - 0.5 * k, 7, 4))
    for pair, chord in (('fore', 12), ('hind', 10)):
        for side in ('L', 'R'):
            for k in range(3):
                bone = 'Wing.%s.%s.%02d' % (pair, side, k + 1)
                a = s.model[s.index(bone)]
                b = s.model[s.index('Wing.%s.%s.%02d' % (pair, side, k + 2) if k < 2 else 'WingTip.%s.%s' % (pair, side))]
                m.box(s.index(bone), ((a[0] + b[0]) / 2, a[1], a[2] - 3), (abs(b[0] - a[0]), 0.5, chord))
    for n in (1, 2, 3):
        for side in ('L', 'R'):
            for part, child in (('Femur', 'Tibia'), ('Tibia', 'Tarsus01')):
                a = s.model[s.index('Leg.%s.%d.%s' % (side, n, part))]
                b = s.model[s.index('Leg.%s.%d.%s' % (side, n, child))]
                m.box(s.index('Leg.%s.%d.%s' % (side, n, part)), tuple((a[i] + b[i]) / 2 for i in range(3)),
                      (abs(b[0] - a[0]) + 1, abs(b[1] - a[1]) + 1, 1))

    w = Writer(b'MOTHRA02').i32(111, len(m.vertices), 1)
    for i, name in enumerate(s.names):
        w.name(name).i32(s.parents[i]).f32(*translation(s.local(i))).f32(*translation(neg(s.model[i])))
    for position, normal, uv, bone in m.vertices:
        w.f32(*position).f32(*normal).i32(bone, 0, 0, 0).f32(1, 0, 0, 0)
    w.f32(0.5, 0.5, 0.5, 1).i32(len(m.triangles)).i32(*m.triangles)
    # Root rises to y=90 in the air clips: the driver lowers it by 90 there (MothraAnimationDriver.cs:63).
    clips = (('Idle', 2.0, 1, 0, 0), ('Takeoff', 7.2, 0, 0, 90), ('Flight', 1.0, 1, 90, 90),
             ('AirTurn', 1.0, 1, 90, 90), ('Landing', 7.2, 0, 90, 0), ('Attack', 1.5, 0, 90, 90))
    w.i32(len(clips))
    for name, duration, loop, start, end in clips:
        w.name(name).f32(duration).i32(loop, 2)
        for time, height in ((0.0, start), (duration, end)):
            w.f32(time)
            for i in range(111):
                position = s.local(i) if i else (0, height, 0)
                w.f32(*position).f32(0, 0, 0, 1).f32(1, 1, 1)
    return w.bytes()


# ---------------------------------------------------------------------------------------------
# Mothra larva 1961 (LARVA001, MothraLarva1961/LarvaAssets.cs)

LARVA_CLIPS = (('Wriggle', 6, 1), ('HeadRaise', 4, 0), ('Bend', 4, 0), ('Stretch', 4, 0),
               ('Turn', 5, 0), ('Impact', 4, 0), ('SilkPose', 5, 0))


def larva():
    s = Skeleton()
    s.add('Root', None, (0, 0, 0))
    # 24 body segments of 2.5 m from the tail (z=-30) to the head (z=+30); each bone sits mid-segment.
    segment = {}
    order = ['DEF.Tail.Tip'] + ['DEF.Back.%02d' % k for k in range(10, 0, -1)] + ['DEF.Body'] + \
            ['DEF.Front.%02d' % k for k in range(1, 11)] + ['DEF.Neck', 'DEF.Head']
    for k, name in enumerate(order):
        segment[name] = -30 + 2.5 * k
    def mid(name):
        return (0, 6, segment[name] + 1.25)
    s.add('DEF.Body', 'Root', mid('DEF.Body'))
    for k in range(1, 11):
        s.add('DEF.Back.%02d' % k, 'DEF.Body' if k == 1 else 'DEF.Back.%02d' % (k - 1), mid('DEF.Back.%02d' % k))
    s.add('DEF.Tail.Tip', 'DEF.Back.10', mid('DEF.Tail.Tip'))
    for k in range(1, 11):
        s.add('DEF.Front.%02d' % k, 'DEF.Body' if k == 1 else 'DEF.Front.%02d' % (k - 1), mid('DEF.Front.%02d' % k))
    s.add('DEF.Neck', 'DEF.Front.10', mid('DEF.Neck'))
    s.add('DEF.Head', 'DEF.Neck', mid('DEF.Head'))
    s.add('DEF.MouthRoot', 'DEF.Head', (0, 4.5, 29.5))
    for side, x in (('L', -1), ('R', 1)):
        s.add('DEF.Mandible.' + side, 'DEF.MouthRoot', (1.5 * x, 4, 29.5))
    for side, x in (('L', -1), ('R', 1)):
        s.add('DEF.Eye.' + side, 'DEF.Head', (3 * x, 8, 28.75))
    for k, parent in enumerate(('DEF.Front.08', 'DEF.Front.09', 'DEF.Front.10')):
        for side, x in (('L', -1), ('R', 1)):
            name = 'DEF.Leg.%s.%02d' % (side, k + 1)
            s.add(name, parent, (5.5 * x, 1, s.model[s.index(parent)][2]))
    for k, parent in enumerate(('DEF.Back.03', 'DEF.Back.04', 'DEF.Back.05', 'DEF.Back.06')):
        for side, x in (('L', -1), ('R', 1)):
            s.add('DEF.Proleg.%s.%02d' % (side, k + 1), parent, (5.5 * x, 1, s.model[s.index(parent)][2]))
    assert len(s.names) == 44 and len(set(s.names)) == 44

    rest_min, rest_max = (-7.0, 0.0, -30.0), (7.0, 12.0, 30.0)
    m = Mesh()
    for name in order:
        z = segment[name]
        m.box(s.index(name), (0, 6, z + 1.25), (14, 12, 2.5), (0.5, (z + 31.25) / 60))
    sizes = {'DEF.MouthRoot': (2, 1.5, 1), 'DEF.Mandible': (1, 1, 1), 'DEF.Eye': (1, 1, 1),
             'DEF.Leg': (1.5, 2, 1.5), 'DEF.Proleg': (1.5, 2, 1.5)}
    for i, name in enumerate(s.names):
        for prefix, size in sizes.items():
            if name == prefix or name.startswith(prefix + '.'):
                m.box(i, s.model[i], size)
    assert m.bounds() == (rest_min, rest_max)

    attachments = (('Silk_Emitter', 'DEF.MouthRoot', (0, 0, 0.5)), ('Impact_Point', 'DEF.Head', (0, 0, 1.25)))
    w = Writer(b'LARVA001').i32(44, len(m.vertices), 1, len(attachments), len(LARVA_CLIPS), 24)
    w.f32(*rest_min, *rest_max).f32(-8, -1, -31, 8, 13, 31)
    for i, name in enumerate(s.names):
        w.name(name).i32(s.parents[i]).f32(*translation(s.local(i))).f32(*translation(neg(s.model[i])))
    for name, parent, offset in attachments:
        w.name(name).i32(s.index(parent)).f32(*translation(offset))
    for position, normal, uv, bone in m.vertices:
        w.f32(*position).f32(*normal).f32(*uv).i32(bone, 0, 0, 0).f32(1, 0, 0, 0)
    w.name('LarvaSkin').f32(1, 1, 1, 1).i32(1, len(m.triangles)).i32(*m.triangles)
    frame = Writer()
    for i in range(44):
        frame.f32(*translation(s.local(i))).f32(*s.local(i)).f32(0, 0, 0, 1, 1, 1, 1)
    for name, parent, offset in attachments:
        frame.f32(*offset).f32(0, 0, 0, 1, 1, 1, 1)
    pose = frame.bytes()
    for name, seconds, wrap in LARVA_CLIPS:
        frames = seconds * 24 + 1
        w.name(name).f32(seconds).i32(wrap, frames)
        for f in range(frames):
            w.f32(f / 24).raw(pose)
    return w.bytes()


# ---------------------------------------------------------------------------------------------
# Rodan 1956 (RODANR01 / RDNANM01, ShowaRodan1956/Rigging/RodanRigAsset.cs, Motion/RodanMotionBank.cs)

RODAN_CLIPS = (  # name, seconds, loop, reference speed
    ('GroundIdle', 4.0, 1, 0), ('Walk', 1.6, 1, 0), ('GroundTurn', 1.6, 1, 0), ('Roar', 3.0, 0, 0),
    ('WingSpread', 1.5, 0, 0), ('WingFold', 1.5, 0, 0), ('TakeOff', 9.0, 0, 75), ('WingFlap', 1.2, 1, 75),
    ('Glide', 2.0, 1, 75), ('AirTurn', 2.0, 1, 75), ('Accelerate', 1.0, 1, 75), ('Dive', 5.0, 0, 75),
    ('PullUp', 5.5, 0, 75), ('Land', 4.0, 0, 0), ('BeakAttack', 3.2, 0, 75), ('ClawAttack', 4.2, 0, 75))
RODAN_WINGS = (('WingRoot', 3, 1, '01'), ('WingUpper', 10, 0.5, '02'), ('WingForearm', 22, 0, '03'),
               ('WingMain', 34, -0.5, '04'), ('WingFinger', 46, -1, None), ('WingTip', 58, -2, '05'))
RODAN_MEMBRANES = {'01': 6, '02': 16, '03': 28, '04': 40, '05': 52}


def rodan_skeleton():
    s = Skeleton()
    for name, parent, position in (
            ('Root', None, (0, 0, 0)), ('Pelvis', 'Root', (0, 16, 0)), ('Spine_01', 'Pelvis', (0, 20, 1)),
            ('Chest', 'Spine_01', (0, 24, 2)), ('Neck_01', 'Chest', (0, 27, 3.5)), ('Neck_02', 'Neck_01', (0, 29.5, 5)),
            ('Neck_03', 'Neck_02', (0, 31.5, 6.5)), ('Head', 'Neck_03', (0, 33, 8)), ('Jaw', 'Head', (0, 32, 9)),
            ('Tail_01', 'Pelvis', (0, 15, -4)), ('Tail_02', 'Tail_01', (0, 14, -8)),
            ('Tail_03', 'Tail_02', (0, 13, -12)), ('Tail_04', 'Tail_03', (0, 12, -16))):
        s.add(name, parent, position)
    for side, x in (('L', -1), ('R', 1)):
        S = '.' + side
        s.add('Thigh' + S, 'Pelvis', (4 * x, 14, 1))
        s.add('Shin' + S, 'Thigh' + S, (4.5 * x, 8, 2.5))
        s.add('Foot' + S, 'Shin' + S, (4.5 * x, 2, 0.5))
        for k, (tx, cx, z) in enumerate(((5.5, 6, 2.5), (4.5, 4.5, 3), (3.5, 3, 2.5))):
            s.add('Toe_%02d%s' % (k + 1, S), 'Foot' + S, (tx * x, 1, z))
            s.add('ToeClaw_%02d%s' % (k + 1, S), 'Toe_%02d%s' % (k + 1, S), (cx * x, 0, z + 2.5))
        parent = 'Chest'
        for name, wx, wz, membrane in RODAN_WINGS:
            s.add(name + S, parent, (wx * x, 25, wz))
            parent = name + S
            if name == 'WingForearm':
                s.add('WristClaw_01' + S, parent, (34 * x, 26, 2))
            if membrane:
                mx = RODAN_MEMBRANES[membrane]
                s.add('Membrane_%s_A%s' % (membrane, S), parent, (mx * x, 24.5, -4))
                s.add('Membrane_%s_B%s' % (membrane, S), parent, (mx * x, 24, -10))
    assert len(s.names) == 65 and len(set(s.names)) == 65
    return s


def rodan_rig(s):
    body = Mesh()
    for name, center, size in (
            ('Pelvis', (0, 16, 0), (8, 8, 8)), ('Spine_01', (0, 20, 1), (8, 4, 7)), ('Chest', (0, 24, 2), (10, 6, 8)),
            ('Neck_01', (0, 27, 3.5), (3, 3, 3)), ('Neck_02', (0, 29.5, 5), (3, 3, 3)), ('Neck_03', (0, 31.5, 6.5), (3, 3, 3)),
            ('Head', (0, 33, 8), (4, 4, 5)), ('Tail_01', (0, 15, -4), (4, 4, 4)), ('Tail_02', (0, 14, -8), (3, 3, 4)),
            ('Tail_03', (0, 13, -12), (2, 2, 4)), ('Tail_04', (0, 12, -16), (1, 1, 4))):
        body.box(s.index(name), center, size)
    for side, x in (('L', -1), ('R', 1)):
        S = '.' + side
        body.box(s.index('Thigh' + S), (4.25 * x, 11, 1.75), (3, 6, 3))
        body.box(s.index('Shin' + S), (4.5 * x, 5, 1.5), (2, 6, 2))
        body.box(s.index('Foot' + S), (4.5 * x, 1, 1.5), (2, 2, 3))
        for k in range(3):
            toe = s.model[s.index('Toe_%02d%s' % (k + 1, S))]
            body.box(s.index('Toe_%02d%s' % (k + 1, S)), (toe[0], 0.5, toe[2] + 1.25), (1, 1, 2.5))
    bill = Mesh()
    head = s.index('Head')
    for position in ((-1, 33.5, 9), (1, 33.5, 9), (0, 34, 9.5), (0, 32.75, 13)):
        bill.vertex(position, (0, 1, 0), (0.5, 0.5), head)
    bill.triangles = [0, 3, 1, 0, 2, 3, 1, 3, 2]
    jaw = Mesh()
    for position in ((-1, 32, 9), (1, 32, 9), (0, 32.25, 12.5)):
        jaw.vertex(position, (0, -1, 0), (0.5, 0.5), s.index('Jaw'))
    jaw.triangles = [0, 1, 2]
    meshes = [('Body | suit', 0, body), ('Upper bill | horn', 1, bill), ('Jaw | mandible', 1, jaw)]
    for side, x in (('L', -1), ('R', 1)):
        wing = Mesh()
        stations = (3, 12, 20, 28, 36, 44, 52, 59)
        for ax in stations:
            lead = next(n for n, wx, wz, mb in reversed(RODAN_WINGS) if ax >= wx or n == 'WingRoot')
            trail = '01' if ax < 10 else '02' if ax < 22 else '03' if ax < 34 else '04' if ax < 46 else '05'
            wing.vertex((ax * x, 25.5, 0), (0, 1, 0), (ax / 60, 0), s.index(lead + '.' + side))
            wing.vertex((ax * x, 24, -10), (0, 1, 0), (ax / 60, 1), s.index('Membrane_%s_B.%s' % (trail, side)))
        for k in range(len(stations) - 1):
            a, b, c, d = 2 * k, 2 * k + 1, 2 * k + 2, 2 * k + 3
            wing.triangles += [a, c, b, b, c, d]
        meshes.append(('Wing membrane | ' + ('left' if side == 'L' else 'right'), 3, wing))

    w = Writer(b'RODANR01').i32(len(s.names))
    for i, name in enumerate(s.names):
        w.name(name).i32(s.parents[i]).f32(*translation(s.local(i))).f32(*translation(neg(s.model[i])))
    w.i32(6)
    for k in range(6):
        stem = 'Rodan56_M%02d_' % k
        w.name('M%02d' % k).name(stem + 'BaseColor.png').name(stem + 'Normal.png').name(stem + 'Roughness.png').f32(1)
    w.i32(len(meshes))
    for name, material, mesh in meshes:
        w.name(name).i32(material, len(mesh.vertices), len(mesh.triangles))
        for position, normal, uv, bone in mesh.vertices:
            w.f32(*position).f32(*normal).f32(*uv).i32(bone, 0, 0, 0).f32(1, 0, 0, 0)
        w.i32(*mesh.triangles)
    w.i32(1).name('Rest')
    for i in range(len(s.names)):
        w.f32(*translation(s.local(i)))
    return w.bytes()


def rodan_animation(s):
    w = Writer(b'RDNANM01').i32(len(s.names), len(RODAN_CLIPS))
    for name in s.names:
        w.name(name)
    pose = Writer()
    for i in range(len(s.names)):
        pose.f32(*s.local(i)).f32(0, 0, 0, 1)
    for name, seconds, loop, speed in RODAN_CLIPS:
        w.name(name).f32(seconds, speed).i32(loop, 2).raw(pose.bytes() * 2)
    return w.bytes()


def rodan_manifest(s):
    data = {'rig': 'Showa_Rodan_1956.tabsrig', 'animation': 'Showa_Rodan_1956.rdanim', 'bones': s.names,
            'clips': [{'name': n, 'duration': d, 'loop': bool(l), 'frames': 2, 'referenceSpeed': v}
                      for n, d, l, v in RODAN_CLIPS]}
    return (json.dumps(data, indent=1) + '\n').encode('utf-8')


# ---------------------------------------------------------------------------------------------
# Anguirus 1955 (ANGRIG01 / ANGANM01 / ANGGAIT1 / ANGATK06, ShowaAnguirus1955/*)

ANGUIRUS_TEXTURES = ('Anguirus1955_BaseColor.png', 'Anguirus1955_Normal.png', 'Anguirus1955_Roughness.png')
ANGUIRUS_CLIPS = (  # name, seconds, loop; every length is a whole number of 1/60 s frames
    ('Idle', 2.0, 1), ('Walk', 2.0, 1), ('Run', 1.2, 1), ('Turn_L', 2.0, 0), ('Turn_R', 2.0, 0),
    ('LightHit', 0.6, 0), ('HeavyHit', 1.0, 0), ('Fall', 1.5, 0), ('GetUp', 2.0, 0), ('Death', 3.0, 0),
    ('Bite', 1.5, 0), ('Claw', 1.5, 0), ('Headbutt', 1.8, 0), ('ShellRam', 3.0, 0), ('RollAttack', 3.0, 0))
# Gait: sample rate, then per curve (clip, travel per clip: model units for Walk/Run, degrees for turns).
ANGUIRUS_GAIT = (30, (('Walk', 1.6), ('Run', 2.4), ('Turn_L', 90.0), ('Turn_R', 90.0)))


def anguirus_skeleton():
    s = Skeleton()
    for name, parent, position in (
            ('Pelvis', None, (0, 1.5, -1)), ('Spine', 'Pelvis', (0, 1.75, 0.25)), ('Chest', 'Spine', (0, 1.875, 1.25)),
            ('Neck_01', 'Chest', (0, 2.25, 1.75)), ('Neck_02', 'Neck_01', (0, 2.75, 2.5)), ('Head', 'Neck_02', (0, 3.375, 3.25)),
            ('Jaw', 'Head', (0, 3.125, 3.5)), ('Tail_01', 'Pelvis', (0, 1.25, -1.75)), ('Tail_02', 'Tail_01', (0, 1, -2.5)),
            ('Tail_03', 'Tail_02', (0, 0.75, -3.25)), ('Tail_04', 'Tail_03', (-0.125, 0.5, -3.75)),
            ('Tail_05', 'Tail_04', (-0.375, 0.375, -4.5)), ('Tail_06', 'Tail_05', (-0.625, 0.5, -5.25))):
        s.add(name, parent, position)
    for limb, parent, upper, lower, paw in (('Front', 'Chest', (1, 1.625, 1.25), (1.25, 1.125, 1.125), (1.375, 0.25, 1.5)),
                                            ('Hind', 'Pelvis', (1, 1.5, -1.125), (1.25, 0.875, -0.875), (1.375, 0.25, -1))):
        for side, x in (('L', -1), ('R', 1)):
            S = '_%s.%s' % (limb, side)
            s.add('Upper' + S, parent, (upper[0] * x, upper[1], upper[2]))
            s.add('Lower' + S, 'Upper' + S, (lower[0] * x, lower[1], lower[2]))
            s.add('Paw' + S, 'Lower' + S, (paw[0] * x, paw[1], paw[2]))
    assert len(s.names) == 25 and len(set(s.names)) == 25
    return s


def anguirus_rig(s):
    m = Mesh()
    for name, center, size in (
            ('Pelvis', (0, 1.5, -1), (2, 1.25, 1.75)), ('Spine', (0, 1.75, 0.25), (2.25, 1.25, 1.5)),
            ('Chest', (0, 2.25, 1), (2.5, 1.75, 1.5)), ('Neck_01', (0, 2.25, 1.75), (1, 1, 1)),
            ('Neck_02', (0, 2.75, 2.5), (0.875, 0.875, 1)), ('Head', (0, 3.375, 3.5), (0.75, 0.625, 1.25)),
            ('Jaw', (0, 3.125, 3.625), (0.625, 0.375, 1)), ('Tail_01', (0, 1.25, -1.75), (0.75, 0.75, 1)),
            ('Tail_02', (0, 1, -2.5), (0.625, 0.625, 1)), ('Tail_03', (0, 0.75, -3.25), (0.5, 0.5, 1)),
            ('Tail_04', (-0.125, 0.5, -3.75), (0.375, 0.375, 0.75)), ('Tail_05', (-0.375, 0.375, -4.5), (0.25, 0.25, 0.75)),
            ('Tail_06', (-0.625, 0.5, -5.25), (0.25, 0.25, 0.75))):
        m.box(s.index(name), center, size)
    for i, name in enumerate(s.names):
        if name.startswith(('Upper_', 'Lower_', 'Paw_')):
            m.box(i, s.model[i], (0.5, 0.5, 0.5))
    w = Writer(b'ANGRIG01').i32(len(s.names))
    for i, name in enumerate(s.names):
        w.name(name).i32(s.parents[i]).f32(*s.local(i)).f32(0, 0, 0, 1).f32(*translation(neg(s.model[i])))
    w.i32(1).name('Anguirus1955')
    for texture in ANGUIRUS_TEXTURES:
        w.name(texture)
    w.i32(1).name('Anguirus 1955 | body').i32(0, len(m.vertices), len(m.triangles))
    for position, normal, uv, bone in m.vertices:
        w.f32(*position).f32(*normal).f32(*uv).i32(bone, 0, 0, 0).f32(1, 0, 0, 0)
    w.i32(*m.triangles).i32(0)
    return w.bytes()


def anguirus_animation(s):
    w = Writer(b'ANGANM01').i32(len(s.names), 0, len(ANGUIRUS_CLIPS))
    for name in s.names:
        w.name(name)
    pose = Writer()
    for i in range(len(s.names)):
        pose.f32(*s.local(i)).f32(0, 0, 0, 1)
    for name, seconds, loop in ANGUIRUS_CLIPS:
        frames = int(round(seconds * 60)) + 1
        w.name(name).f32(seconds).i32(loop, frames).raw(pose.bytes() * frames)
    return w.bytes()


def anguirus_gait():
    rate, curves = ANGUIRUS_GAIT
    seconds = dict((n, d) for n, d, l in ANGUIRUS_CLIPS)
    w = Writer(b'ANGGAIT1').i32(rate)
    for clip, travel in curves:
        count = int(round(seconds[clip] * rate)) + 1
        w.i32(count).f32(*[travel * k / (count - 1) for k in range(count)])
    return w.bytes()


def anguirus_attacks():
    w = Writer(b'ANGATK06')
    # Balance. Values the code's comments state: health (AnguirusPlugin.cs:142), the planning grace 0.3
    # (AnguirusCombat.cs:278), the special search jitter 0.1 (:734), the belly clear speed 3 (:184) and the
    # headbutt's push 3 capped at 6 (:614); every other balance and attack number is a placeholder value.
    w.f32(50000, 1000, 0.5, 100000, 0, 0, 3).flag(False)          # health, attack, mass ratio, reference mass, drags, depenetration; SuperArmor
    w.f32(1, 1, 1, 0.5, 0.3)                                        # walk, run, turn rate multipliers; turn at run; settle
    w.f32(0.01, 0.04, 0.1, 1, 1.5, 0.5).flag(False)                 # stagger, heavy, knockdown; hit gate, post reaction gate, brake; interrupt on light hit
    w.f32(0.5, 0.05, 2, 3, 4, 0.8)                                  # target search, jitter, fallback, lock, blocked retry, retain score
    w.f32(0.25, 0, 0.3, 3)                                          # basic plan, start padding, planning grace, unproductive stance
    w.f32(0.5, 0.1)                                                 # special search, jitter
    w.f32(0.25, 0.1, 0.5, 3)                                        # belly roll scan, max target mass, travel, clear speed
    w.i32(3, 2)
    seconds = dict((n, d) for n, d, l in ANGUIRUS_CLIPS)

    def profile(clip, cooldown, radius, aim, push, rate, damage, marks, closes):
        assert marks[-1] < seconds[clip]
        w.dotnet(clip).f32(cooldown, radius, aim, *push, rate, *damage, *marks).flag(closes)
    # Basic attacks (config text: Bite, Claw and Headbutt). The clips are rest poses, so the contact
    # points sit where each strike lands: the bite closes from in front of the head down to under it,
    # the headbutt lands low under the head (so units that close in under it are reached), the claw at
    # the right fore paw; planning points stay on the contact points, as the clips do not move them.
    profile('Bite', 3, 0.6, 30, (0, 0, 0), 1, (1, 1.5), (0.3, 0.5, 0.6, 0.7, 1.1), True)
    w.i32(2).dotnet('Head').f32(0, 1.5, 4.25).dotnet('Jaw').f32(0, 0.25, 3)
    w.f32(0, 1.5, 4.25).f32(0, 0.25, 3)
    profile('Claw', 2.5, 0.6, 35, (2, 4, 6), 1, (0.8, 1.2), (0.35, 0.5, 0.65, 0.8, 1.2), False)
    w.i32(1).dotnet('Paw_Front.R').f32(1, 0.5, 2.75)
    w.f32(1, 0.5, 2.75).i32(1).f32(1, 0.5, 2.75)
    profile('Headbutt', 4, 0.7, 25, (3, 6, 8), 1, (1.2, 1.8), (0.5, 0.7, 0.8, 0.95, 1.4), False)
    w.i32(1).dotnet('Head').f32(0, 0.5, 3)
    w.f32(0, 0.5, 3).i32(1).f32(0, 0.5, 3)

    # Specials move sideways toward local +x with the shell side leading (AnguirusCombat.cs:793-797,836).
    def special(clip, cooldown, radius, push, damage, marks, points, enemies, victims, start_range, keys,
                first, count, travel):
        profile(clip, cooldown, radius, 0, push, 1, damage, marks, False)
        step = seconds[clip] / (keys - 1)
        assert abs(step * first - marks[1]) < 1e-4 and abs(step * (first + count - 1) - marks[3]) < 1e-4
        w.i32(len(points))
        for bone, point in points:
            w.dotnet(bone).f32(*point)
        w.i32(enemies, victims).f32(start_range, 1).i32(keys, first, count)
        for key in range(keys):
            x = travel * min(1, max(0, (key - first) / (count - 1)))
            w.f32(x, 0, 0)
            if first <= key < first + count:
                for bone, point in points:
                    w.f32(*point)
    special('ShellRam', 10, 0.6, (4, 8, 10), (1.5, 2.5), (0.5, 0.8, 1.3, 1.8, 2.4),
            (('Chest', (1.25, 1, 1)), ('Spine', (1.25, 1, -0.5))), 1, 4, 6, 31, 8, 11, 1.2)
    special('RollAttack', 12, 0.6, (5, 10, 12), (1.5, 2.5), (0.4, 0.6, 1.0, 2.0, 2.5),
            (('Spine', (1.25, 0.75, 0.25)), ('Chest', (1.25, 0.75, 1.25)), ('Pelvis', (1.25, 0.75, -1))),
            1, 6, 8, 31, 6, 15, 3)
    return w.bytes()


# ---------------------------------------------------------------------------------------------

def build():
    """Returns (packed, raw): packed maps resource name -> (relative path, bytes), raw maps name -> bytes."""
    grey, flat, rough = (128, 128, 128), (128, 128, 255), (200, 200, 200)
    gz = {}
    kaiju = [('Adult/Mothra1961.unitydata', mothra()), ('Larva/MothraLarva1961.unitydata', larva()),
             ('Larva/LarvaSkin.png', png(1024, 4096, (255, 255, 255))), ('Larva/LarvaIcon.png', png(256, 256, grey)),
             ('Larva/LarvaBodyImpact.wav', wav(0.5)),
             ('SharedAudio/Mothra_(1961)_Roar_01.ogg', ogg(1.0, 0x4D4F0001)),
             ('SharedAudio/Mothra_Roars_Showa.ogg', ogg(1.0, 0x4D4F0002)),
             ('SharedAudio/Showa_Mothra_SFX.ogg', ogg(1.0, 0x4D4F0003))]
    for k, (path, data) in enumerate(kaiju):
        gz['Kaiju.Project.Asset.%02d.gz' % k] = (path, data)

    s = rodan_skeleton()
    rodan = {'Rodan/AnimationManifest.json': rodan_manifest(s), 'Rodan/Audio/Rodan_(56)_Roar.ogg': ogg(2.0, 0x52440001),
             'Rodan/Showa_Rodan_1956.rdanim': rodan_animation(s), 'Rodan/Showa_Rodan_1956.tabsrig': rodan_rig(s)}
    for sound in ('Beak', 'Claw', 'Wing', 'Flyby', 'Supersonic', 'Gale', 'Heatwave', 'LavaImpact'):
        rodan['Rodan/Audio/Attacks/%s.wav' % sound] = wav(0.5)
    for k in range(6):
        for kind, colour in (('BaseColor', grey), ('Height', (0, 0, 0)), ('Normal', flat), ('Roughness', rough)):
            rodan['Rodan/Textures/Rodan56_M%02d_%s.png' % (k, kind)] = png(4, 4, colour)
    for k, path in enumerate(sorted(rodan)):
        gz['Kaiju.Project.Rodan.%02d.gz' % k] = (path, rodan[path])

    a = anguirus_skeleton()
    anguirus = {'Anguirus/Anguirus1955.arig': anguirus_rig(a), 'Anguirus/Anguirus1955.aanim': anguirus_animation(a),
                'Anguirus/GaitProfile.bin': anguirus_gait()}
    for k, name in enumerate(('Anguirus_Roar_Millennium.ogg', 'Anguirus_Roar_Showa.ogg', 'Anguirus_55_new.ogg')):
        anguirus['Anguirus/Audio/' + name] = ogg(2.0, 0x414E0001 + k)
    for name, colour in zip(ANGUIRUS_TEXTURES, (grey, flat, rough)):
        anguirus['Anguirus/Textures/' + name] = png(4, 4, colour)
    for k, path in enumerate(sorted(anguirus)):
        gz['Kaiju.Project.Anguirus.%02d.gz' % k] = (path, anguirus[path])

    raw = {'ShowaAnguirus1955.Attacks': anguirus_attacks()}
    for name, seconds in (('Battle_M1', 10), ('Roar', 2), ('RoarBlocked', 1), ('Step', 0.5),
                          ('WhiteHeat_Breath', 2), ('WhiteHeat_Jet', 2)):
        raw['Godzilla_%s.mp3' % name] = mp3(seconds)
    return gz, raw


ENTRY = re.compile(r'(new KaijuAsset\("(?P<res>[^"]+)",\s*"(?P<rel>[^"]+)",\s*)\d+(L,\s*")[0-9A-F]{64}("\))')


def patch_manifests(gz):
    """Rewrites the byte count and SHA-256 of every manifest entry whose resource is packed here."""
    seen = set()
    for file in ('KaijuResources.cs', 'RodanResourceManifest.cs', 'AnguirusResourceManifest.cs'):
        path = os.path.join(UNIFIED, file)
        if not os.path.exists(path):
            continue
        with open(path, encoding='utf-8', newline='') as f:
            text = f.read()

        def entry(match):
            if match.group('res') not in gz:
                return match.group(0)
            relative, data = gz[match.group('res')]
            if relative != match.group('rel'):
                sys.exit('%s: %s names %s, not %s' % (file, match.group('res'), match.group('rel'), relative))
            seen.add(match.group('res'))
            return match.group(1) + str(len(data)) + match.group(4) + hashlib.sha256(data).hexdigest().upper() + match.group(5)
        patched = ENTRY.sub(entry, text)
        if patched != text:
            with open(path, 'w', encoding='utf-8', newline='') as f:
                f.write(patched)
    missing = sorted(set(gz) - seen)
    if missing:
        print('not in any manifest: ' + ', '.join(missing), file=sys.stderr)


def main():
    gz, raw = build()
    out = dict((name, gzip.compress(data, 9, mtime=0)) for name, (path, data) in gz.items())
    out.update(raw)
    for name in os.listdir(ART):
        if name not in out and not name.endswith(('.py', '.md')):
            os.remove(os.path.join(ART, name))
    for name, data in sorted(out.items()):
        with open(os.path.join(ART, name), 'wb') as f:
            f.write(data)
    patch_manifests(gz)
    for name, (path, data) in sorted(gz.items()):
        print('%-32s %-48s %9d %s' % (name, path, len(data), hashlib.sha256(data).hexdigest().upper()))
    for name, data in sorted(raw.items()):
        print('%-32s %-48s %9d' % (name, '(raw)', len(data)))
    print('art/ total %d bytes in %d files' % (sum(map(len, out.values())), len(out)))


if __name__ == '__main__':
    main()
