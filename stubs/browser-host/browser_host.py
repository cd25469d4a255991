#!/usr/bin/env python3
"""Stand-in for the outside browser host that renders a page into a medianode frame ring.

There is no browser here: it writes a moving test image (colour bars that scroll sideways and a
white square that crosses the frame) into an existing ring file, following the header layout and
writer protocol documented on the engine's SharedMemoryFrameRing. The page URL is only printed.

usage: browser_host.py RING_PATH [PAGE_URL] [--frames N]   (runs until killed when N is 0)
"""
import argparse, mmap, os, struct, sys, time

def main():
    ap = argparse.ArgumentParser(description="stand-in browser host")
    ap.add_argument("ring"); ap.add_argument("url", nargs="?", default="")
    ap.add_argument("--frames", type=int, default=0)
    a = ap.parse_args()
    path, url, frames = a.ring, a.url, a.frames
    deadline = time.time() + 30
    while not os.path.exists(path) and time.time() < deadline:
        time.sleep(0.05)
    with open(path, "r+b") as f:
        mm = mmap.mmap(f.fileno(), 0)
    if mm[0:8] != b"MNFRING1":
        sys.exit(f"{path}: not a frame ring")
    header_bytes, width, height, stride, fps, slots, slot_bytes = struct.unpack_from("<7I", mm, 12)
    print(f"browser-host: {url or '(no page)'} -> {path} {width}x{height}@{fps} slots={slots}", flush=True)

    colours = [(191, 191, 191), (0, 191, 191), (191, 191, 0), (0, 191, 0),
               (191, 0, 191), (0, 0, 191), (191, 0, 0), (19, 19, 19)]  # B, G, R
    bar = max(1, width // len(colours))
    row = b"".join(bytes(colours[(x // bar) % len(colours)]) + b"\xff" for x in range(2 * width))
    side = max(2, height // 4)
    n = struct.unpack_from("<Q", mm, 40)[0]
    while frames == 0 or n < frames:
        n += 1
        shift = (n * 8) % width
        line = row[shift * 4:(shift + width) * 4]
        sq_x = (n * 6) % max(1, width - side)
        sq_y = (height - side) // 2
        white = b"\xff" * (side * 4)
        square_line = line[:sq_x * 4] + white + line[(sq_x + side) * 4:]
        image = line * sq_y + square_line * side + line * (height - sq_y - side)

        slot = (n - 1) % slots
        entry = 64 + 16 * slot
        struct.pack_into("<Q", mm, entry, 0)                      # slot being written
        start = header_bytes + slot * slot_bytes
        mm[start:start + len(image)] = image
        ticks = int((time.time() + 62135596800) * 10_000_000)       # UTC .NET ticks
        struct.pack_into("<q", mm, entry + 8, ticks)
        struct.pack_into("<Q", mm, entry, n)                      # slot complete
        struct.pack_into("<Q", mm, 40, n)                         # newest frame
        time.sleep(1.0 / max(1, fps))

if __name__ == "__main__":
    main()
