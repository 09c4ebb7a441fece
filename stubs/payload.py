#!/usr/bin/env python3
"""Builds the sample payload that TelriTro installs, from stubs/payload/, into the folder given:
ZENLANIAApi-Windows-Server-2012-VERSION.zip (the API with its service wrapper, node.exe, .env.example,
src/server.js and internal modules), ZENLANIA-Web-Portable-Windows-VERSION.zip (static-server.js,
web/ZENLANIA, web/ZENLANIAContagem, node.exe), zenlania-contagem-api-MODULE.tgz (entries under
package/) and mkcert.exe. Usage: payload.py VERSION MODULE_VERSION TOOLS_DIR PAYLOAD_DIR
"""
import io
import json
import os
import shutil
import subprocess
import sys
import tarfile
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def tree(source):
    """Yields (relative path, bytes) for each file below source."""
    for folder, _, files in os.walk(source):
        for name in sorted(files):
            full = os.path.join(folder, name)
            with open(full, "rb") as handle:
                yield os.path.relpath(full, source).replace(os.sep, "/"), handle.read()


def main(version, module_version, tools, payload):
    if os.path.isdir(payload):
        shutil.rmtree(payload)
    os.makedirs(payload)
    forward = open(os.path.join(tools, "Forward.exe"), "rb").read()
    wrapper = open(os.path.join(tools, "ServiceWrapper.exe"), "rb").read()
    roots = open(os.path.join(tools, "icp-brasil-v10.pem"), "rb").read()

    api = os.path.join(payload, "ZENLANIAApi-Windows-Server-2012-%s.zip" % version)
    with zipfile.ZipFile(api, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in tree(os.path.join(HERE, "payload", "api")):
            archive.writestr("ZENLANIAApi/" + name, data)
        archive.writestr("ZENLANIAApi/package.json", json.dumps({"name": "zenlania-api", "version": version}))
        archive.writestr("ZENLANIAApi/node_modules/@zenlania/lojas-api/src/certs/icp-brasil-v10.pem", roots)
        archive.writestr("ZENLANIAApi/ZENLANIAApi.exe", wrapper)
        archive.writestr("ZENLANIAApi/node/node.exe", forward)

    web = os.path.join(payload, "ZENLANIA-Web-Portable-Windows-%s.zip" % version)
    with zipfile.ZipFile(web, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in tree(os.path.join(HERE, "payload", "web")):
            archive.writestr("ZENLANIA-Web/" + name, data.replace(b"@VERSION@", version.encode()))
        archive.writestr("ZENLANIA-Web/node/node.exe", forward)

    module = os.path.join(payload, "zenlania-contagem-api-%s.tgz" % module_version)
    # USTAR: the installer's reader takes only regular files and folders, no PAX headers.
    with tarfile.open(module, "w:gz", format=tarfile.USTAR_FORMAT) as archive:
        files = list(tree(os.path.join(HERE, "payload", "module")))
        files.append(("package.json", json.dumps({"name": "@zenlania/contagem-api", "version": module_version,
                                                   "main": "src/index.js"}).encode()))
        for name, data in files:
            entry = tarfile.TarInfo("package/" + name)
            entry.size = len(data)
            entry.mode = 0o644
            archive.addfile(entry, io.BytesIO(data))

    with open(os.path.join(payload, "mkcert.exe"), "wb") as handle:
        handle.write(forward)
    print("Pacotes de amostra %s em %s" % (version, payload))


if __name__ == "__main__":
    main(*sys.argv[1:5])
