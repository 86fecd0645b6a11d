"""Stand-in for the engine's bundling tool (engine/mcp_bundle.py), which packs the app's MCP server into a
.mcpb extension archive that a desktop AI app installs. Python 3 standard library only.

Launch (what the app's AIConnect.RunToolAsync runs, in the engine folder):
    python.exe -I -B -X utf8 mcp_bundle.py                  the order (AIConnect.Order, a JSON object) on stdin
    python.exe -I -B -X utf8 mcp_bundle.py --read PATH      reads a written archive back
Writing: a zip at the order's "out" holding icon.png then manifest.json, and nothing else. icon.png is the
order's "icon" when that is a PNG, the largest PNG inside it when it is a .ico holding PNG images, else a
blank 256x256 one. Past its fixed name, icon and server type, the manifest carries only the order's values
(no user_config, no author). The archive is written to a temp file next to "out", then moved onto it.
Only the last stdout line is the answer (earlier lines are notes):
    {"ok": true, "bytes": n}  |  {"ok": false, "why": "bad_order" | "write_failed", "detail": "..."}
    --read: {"ok": true, "manifest": {...}, "files": [names in archive order]}
            | {"ok": false, "why": "unreadable", "detail": "..."}
Exit code 0 on ok, 1 otherwise.
"""
import argparse
import json
import os
import struct
import sys
import zipfile
import zlib

NAME = "zalvaren-style"    # AIConnect.ServerName
PNG_SIG = b"\x89PNG\r\n\x1a\n"
BLANK_SIDE = 256


def answer(obj):
    print(json.dumps(obj, ensure_ascii=False), flush=True)
    return 0 if obj.get("ok") else 1


def fail(why, detail):
    return answer({"ok": False, "why": why, "detail": str(detail)})


# ---- the icon ------------------------------------------------------------------------------------

def png_chunk(kind, data):
    return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)


def blank_png(side=BLANK_SIDE):
    """A fully transparent side x side RGBA image."""
    rows = (b"\0" + b"\0" * side * 4) * side          # filter byte 0, then every pixel 0,0,0,0
    ihdr = struct.pack(">IIBBBBB", side, side, 8, 6, 0, 0, 0)
    return PNG_SIG + png_chunk(b"IHDR", ihdr) + png_chunk(b"IDAT", zlib.compress(rows, 9)) + png_chunk(b"IEND", b"")


def ico_pngs(data):
    """The PNG images a .ico holds (entries stored as bitmaps are left out)."""
    if len(data) < 6:
        return []
    reserved, kind, n = struct.unpack("<HHH", data[:6])
    if reserved != 0 or kind != 1:
        return []
    found = []
    for i in range(n):
        at = 6 + 16 * i
        if at + 16 > len(data):
            break
        size, offset = struct.unpack("<II", data[at + 8:at + 16])
        image = data[offset:offset + size]
        if len(image) == size and image.startswith(PNG_SIG):
            found.append(image)
    return found


def icon_png(path):
    """(png bytes, note): the icon file's PNG, the largest PNG in its .ico, or the blank one."""
    if not isinstance(path, str) or not path:
        return blank_png(), "icon: none given, blank placeholder"
    try:
        with open(path, "rb") as f:
            data = f.read()
    except OSError as e:
        return blank_png(), "icon: %s unreadable (%s), blank placeholder" % (path, e.__class__.__name__)
    if data.startswith(PNG_SIG):
        return data, "icon: %s (png)" % path
    pngs = ico_pngs(data)
    if pngs:
        best = max(pngs, key=len)
        return best, "icon: largest of %d png images in %s" % (len(pngs), path)
    return blank_png(), "icon: %s holds no png, blank placeholder" % path


# ---- writing -------------------------------------------------------------------------------------

def check_order(order):
    """None when the order can be written, else what is wrong with it."""
    if not isinstance(order, dict):
        return "the order is not a JSON object"
    for key in ("out", "command"):
        if not isinstance(order.get(key), str) or not order[key]:
            return "no %s" % key
    return None if isinstance(order.get("args"), list) and order["args"] else "no args"


def manifest_of(order):
    """The manifest, from the order's own values only."""
    m = {"name": NAME}
    for key in ("version", "description", "homepage", "privacy_policy"):
        if key in order:
            m[key] = order[key]
    m["icon"] = "icon.png"
    config = {"command": order["command"], "args": order["args"]}
    if "env" in order:
        config["env"] = order["env"]
    m["server"] = {"type": "binary", "entry_point": order["args"][-1], "mcp_config": config}
    if "platform" in order:
        m["compatibility"] = {"platforms": [order["platform"]]}
    return m


def write(raw):
    try:
        order = json.loads(raw)
    except ValueError as e:
        return fail("bad_order", "not JSON: %s" % e)
    wrong = check_order(order)
    if wrong:
        return fail("bad_order", wrong)
    out = order["out"]
    png, note = icon_png(order.get("icon"))
    print(note, flush=True)
    text = json.dumps(manifest_of(order), ensure_ascii=False, indent=2) + "\n"
    folder = os.path.dirname(os.path.abspath(out))
    tmp = os.path.join(folder, ".%s.%d.tmp" % (os.path.basename(out), os.getpid()))
    try:
        with zipfile.ZipFile(tmp, "w", zipfile.ZIP_DEFLATED) as z:
            z.writestr("icon.png", png)
            z.writestr("manifest.json", text.encode("utf-8"))
        os.replace(tmp, out)
        size = os.path.getsize(out)
    except OSError as e:
        try:
            os.remove(tmp)
        except OSError:
            pass
        return fail("write_failed", "%s: %s" % (out, e))
    return answer({"ok": True, "bytes": size})


# ---- reading back --------------------------------------------------------------------------------

def read(path):
    try:
        with zipfile.ZipFile(path) as z:
            files = z.namelist()
            manifest = json.loads(z.read("manifest.json").decode("utf-8"))
    except FileNotFoundError:
        return fail("unreadable", "no file at %s" % path)
    except zipfile.BadZipFile:
        return fail("unreadable", "%s is not a zip archive" % path)
    except KeyError:
        return fail("unreadable", "%s holds no manifest.json" % path)
    except (OSError, ValueError) as e:
        return fail("unreadable", "%s: %s" % (path, e))
    if not isinstance(manifest, dict):
        return fail("unreadable", "manifest.json in %s is not a JSON object" % path)
    return answer({"ok": True, "manifest": manifest, "files": files})


def main(argv=None):
    ap = argparse.ArgumentParser(description="Stand-in for the engine's .mcpb bundling tool.")
    ap.add_argument("--read", metavar="PATH")
    args, unknown = ap.parse_known_args(argv)
    if unknown:
        print("ignoring " + " ".join(unknown), flush=True)
    if args.read is not None:
        return read(args.read)
    return write(sys.stdin.buffer.read())


if __name__ == "__main__":
    sys.exit(main())
