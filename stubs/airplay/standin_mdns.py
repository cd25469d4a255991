"""Shared by the AirPlay stand-ins in this folder (not itself a stand-in): advertises one DNS-SD
service over mDNS with python3-zeroconf, on loopback only, with 127.0.0.1 as its address, so an
advertisement never leaves this machine."""
import hashlib
import socket

from zeroconf import IPVersion, ServiceInfo, Zeroconf


def advertise(name, service, port, txt):
    """Registers `name` under `service` (e.g. "_raop._tcp") at 127.0.0.1:port and returns the
    Zeroconf instance, which keeps answering queries until it is closed or the process ends."""
    mac = hashlib.sha1(name.encode()).hexdigest()[:12].upper()
    # RAOP instance names carry the receiver's MAC in front of the friendly name.
    instance = f"{mac}@{name}" if service == "_raop._tcp" else name
    info = ServiceInfo(
        f"{service}.local.",
        f"{instance}.{service}.local.",
        addresses=[socket.inet_aton("127.0.0.1")],
        port=port,
        properties=txt,
        server=f"standin-{mac.lower()}.local.",
    )
    zc = Zeroconf(interfaces=["127.0.0.1"], ip_version=IPVersion.V4Only)
    zc.register_service(info)
    return zc


def loopback_only(host):
    """Exits unless `host` resolves to a loopback address: the stand-ins send nowhere else."""
    addr = socket.gethostbyname(host)
    if not addr.startswith("127."):
        raise SystemExit(f"stand-in sends only to this machine, not {host} ({addr})")
    return addr
