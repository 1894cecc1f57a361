#!/usr/bin/env python3
# Stand-in for the maker's update and download servers: writes the served tree.
# From the files kept beside this script (content/) and a 6.5.9 build of the manager, it lays
# every object at its content-addressed path on the download hosts and writes the three signed
# manifests (font v2, voice v2, manager v1) from the files' real sizes and hashes, signed with
# signing-key.pem (RSASSA-PKCS1-v1_5 / SHA-256 through openssl).
# Usage: generate.py SITE_DIR MANAGER_EXE
import base64, hashlib, json, os, shutil, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
KEY = os.path.join(HERE, "signing-key.pem")
KEY_ID = "bribetro-update-standin-2026"
site, manager_exe = sys.argv[1], sys.argv[2]
cdn = os.path.join(site, "cdn")
updates = os.path.join(site, "updates")


def sha(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest().upper()


def publish(path, kind, name):
    digest = sha(path)
    target = os.path.join(cdn, "lostark-manager", kind, digest)
    os.makedirs(target, exist_ok=True)
    shutil.copyfile(path, os.path.join(target, name))
    url = "https://cdn.fontmirror.example/lostark-manager/%s/%s/%s" % (kind, digest, name)
    return digest, os.path.getsize(path), url


def sign(payload, relative):
    body = json.dumps(payload, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=body, check=True, stdout=subprocess.PIPE).stdout
    envelope = {"keyId": KEY_ID, "payload": base64.b64encode(body).decode(), "signature": base64.b64encode(signature).decode()}
    path = os.path.join(updates, "lostark-manager", relative)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(envelope, f)


shutil.rmtree(site, ignore_errors=True)
fonts = os.path.join(HERE, "content", "font")
for name in sorted(os.listdir(fonts)):
    publish(os.path.join(fonts, name), "font/v2", "font.lpk")
components = []
for locale, prefix in (("zh-CN", "zh-cn"), ("zh-TW", "zh-tw")):
    digest, size, url = publish(os.path.join(fonts, prefix + "-2026.09.01-r1.lpk"), "font/v2", "font.lpk")
    components.append({"id": "font-" + prefix, "locale": locale, "version": "2026.09.01-r1", "bytes": size, "sha256": digest, "url": url})
sign({"schemaVersion": 2, "ordinal": 2026090101, "issuedAtUtc": "2026-09-01T00:00:00Z", "components": components,
      "history": ["2026.08.15-r4 首个内置版本", "2026.09.01-r1 修正常用字字形"]}, "font/update/v2/stable.json")

voices = os.path.join(HERE, "content", "voice")
files = []
for folder, _, names in sorted(os.walk(voices)):
    for name in sorted(names):
        path = os.path.join(folder, name)
        digest, size, url = publish(path, "voice/v2", name)
        files.append({"path": os.path.relpath(path, voices).replace(os.sep, "/"), "bytes": size, "sha256": digest, "url": url})
retired = os.path.join(HERE, "content", "voice-retired", "npc", "old_greeting.bnk")
sign({"schemaVersion": 2, "ordinal": 2026090101, "issuedAtUtc": "2026-09-01T00:00:00Z", "version": "2026.09.01-r1", "files": files,
      "retired": [{"path": "npc/old_greeting.bnk", "action": "Delete", "writtenSha256": sha(retired)}]}, "voice/update/v2/stable.json")

digest, size, url = publish(manager_exe, "manager/v1", "Manager.exe")
sign({"schemaVersion": 1, "ordinal": 2026090101, "issuedAtUtc": "2026-09-01T00:00:00Z",
      "release": {"version": "6.5.9", "fileName": "Manager.exe", "bytes": size, "sha256": digest, "url": url}}, "manager/update/v1/stable.json")
print("served tree written to " + site)
