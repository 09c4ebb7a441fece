#!/usr/bin/env python3
"""Stands in for the ZENLANIA release pipeline: builds a release folder for stubs/release-server.py
from a given set of files, in the form that ReleaseClient, ReleaseManifestCodec,
ReleaseManifestValidator and ReleaseSignature read. It writes OUT/latest.json and
OUT/releases/VERSION/ with manifest.json, manifest.json.sha256, manifest.json.sig (RSA-SHA256,
PKCS#1 v1.5, Base64), RELEASE-NOTES.md and the artifacts, each with its real size and SHA-256:
either the selective ZENLANIAApp zip (--app: ZENLANIAApi/, Web/, ZENLANIAWeb.exe and
ZENLANIAWeb.xml at its root) or the older pair of API and Web zips (--api and --web). A folder
given is zipped, a .zip is copied. KEY is a PEM RSA private key, made with openssl when missing;
its public key is written in .NET's XML form beside it (KEY with .xml), as agent.json holds it.
Usage: publish-release.py OUT VERSION KEY (--app PATH | --api PATH --web PATH) [--notes FILE]
"""
import argparse
import base64
import hashlib
import json
import os
import re
import shutil
import subprocess
import zipfile


def openssl(*arguments, data=None):
    return subprocess.run(["openssl"] + list(arguments), input=data, stdout=subprocess.PIPE, check=True).stdout


def public_key_xml(key):
    """The key's modulus and exponent, big-endian Base64, in .NET's RSAKeyValue form."""
    text = openssl("rsa", "-in", key, "-noout", "-text").decode()
    modulus = int(openssl("rsa", "-in", key, "-noout", "-modulus").decode().strip().split("=")[1], 16)
    exponent = int(re.search(r"publicExponent: (\d+)", text).group(1))

    def encode(number):
        return base64.b64encode(number.to_bytes((number.bit_length() + 7) // 8, "big")).decode()

    return "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>" % (encode(modulus), encode(exponent))


def place(source, destination):
    """Copies a .zip, or zips a folder with forward-slash names relative to it."""
    if os.path.isfile(source):
        shutil.copyfile(source, destination)
    else:
        with zipfile.ZipFile(destination, "w", zipfile.ZIP_DEFLATED) as archive:
            for folder, _, files in os.walk(source):
                for name in sorted(files):
                    full = os.path.join(folder, name)
                    archive.write(full, os.path.relpath(full, source).replace(os.sep, "/"))
    with zipfile.ZipFile(destination) as archive:
        return archive.namelist()


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def main():
    parser = argparse.ArgumentParser(description="Publica um release assinado do ZENLANIAApp.")
    parser.add_argument("out")
    parser.add_argument("version")
    parser.add_argument("key")
    parser.add_argument("--app")
    parser.add_argument("--api")
    parser.add_argument("--web")
    parser.add_argument("--notes")
    args = parser.parse_args()
    if bool(args.app) == bool(args.api or args.web) or bool(args.api) != bool(args.web):
        parser.error("informe --app, ou --api e --web")
    if not os.path.exists(args.key):
        openssl("genrsa", "-out", args.key, "2048")
    xml = public_key_xml(args.key)
    with open(os.path.splitext(args.key)[0] + ".xml", "w") as handle:
        handle.write(xml)

    prefix = "releases/%s/" % args.version
    folder = os.path.join(args.out, "releases", args.version)
    if os.path.isdir(folder):
        shutil.rmtree(folder)
    os.makedirs(folder)
    if args.app:
        sources = [("zenlania-app", "ZENLANIAApp", args.app)]
    else:
        sources = [("zenlania-api", "ZENLANIAApi", args.api), ("zenlania-web", "ZENLANIAWeb", args.web)]
    artifacts, components = [], []
    for identifier, target, source in sources:
        file_name = "%s-%s.zip" % (target, args.version)
        names = place(source, os.path.join(folder, file_name))
        data = open(os.path.join(folder, file_name), "rb").read()
        artifacts.append({"id": identifier, "target": target, "componentVersion": args.version,
                          "fileName": file_name, "path": prefix + file_name, "size": len(data),
                          "sha256": sha256(data)})
        if identifier != "zenlania-app":
            components.append(target)
        else:
            if any(name.startswith("ZENLANIAApi/") for name in names):
                components.append("ZENLANIAApi")
            if any(name.startswith("Web/") or name.startswith("ZENLANIAWeb.") for name in names):
                components.append("ZENLANIAWeb")

    if args.notes:
        notes = open(args.notes, "rb").read()
    else:
        notes = ("# ZENLANIAApp %s\n\n" % args.version + "".join(
            "- %s (%d bytes)\n" % (item["fileName"], item["size"]) for item in artifacts)).encode()
    with open(os.path.join(folder, "RELEASE-NOTES.md"), "wb") as handle:
        handle.write(notes)

    manifest = json.dumps({"schema": "zenlania-release/v1", "releaseVersion": args.version,
                           "notes": prefix + "RELEASE-NOTES.md",
                           "routes": ["/health", "/ZENLANIA/", "/ZENLANIAContagem/"],
                           "components": components, "artifacts": artifacts}, indent=2).encode()
    signature = base64.b64encode(openssl("dgst", "-sha256", "-sign", args.key, data=manifest))
    with open(os.path.join(folder, "manifest.json"), "wb") as handle:
        handle.write(manifest)
    with open(os.path.join(folder, "manifest.json.sig"), "wb") as handle:
        handle.write(signature + b"\n")
    with open(os.path.join(folder, "manifest.json.sha256"), "w") as handle:
        handle.write(sha256(manifest) + "  manifest.json\n")
    with open(os.path.join(args.out, "latest.json"), "w") as handle:
        json.dump({"schema": "zenlania-release-index/v1", "releaseVersion": args.version,
                   "manifest": prefix + "manifest.json", "signature": prefix + "manifest.json.sig",
                   "manifestSha256": sha256(manifest)}, handle, indent=2)
    print("Release %s publicado em %s (chave pública em %s)" % (args.version, args.out,
                                                                 os.path.splitext(args.key)[0] + ".xml"))


if __name__ == "__main__":
    main()
