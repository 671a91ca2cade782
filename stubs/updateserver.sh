#!/bin/bash
# Stand-in for the launcher's update server, not the real one. It publishes the built launcher
# (the *.exe, *.dll and *.config files of src/bin/Debug/net48) as release N (first argument,
# default 2) into stubs/www/bootstrap/: the files, a "version" file and a "manifest.xml" listing
# them. Then it serves stubs/www on http://127.0.0.1:8000/ with Python's own http.server.
set -e
cd "$(dirname "$0")"
release=${1:-2}
build=../src/bin/Debug/net48
rm -rf www
mkdir -p www/bootstrap
cp "$build"/*.exe "$build"/*.dll "$build"/*.config www/bootstrap/
echo "$release" > www/bootstrap/version
{
    echo '<?xml version="1.0" encoding="utf-8"?>'
    echo "<Manifest><Version>$release</Version><UpdateList><Files>"
    for file in www/bootstrap/*.exe www/bootstrap/*.dll www/bootstrap/*.config; do
        echo "<FileEntry><Name>$(basename "$file")</Name><Size>$(stat -c %s "$file")</Size></FileEntry>"
    done
    echo '</Files></UpdateList></Manifest>'
} > www/bootstrap/manifest.xml
cd www
exec python3 -m http.server 8000 --bind 127.0.0.1
