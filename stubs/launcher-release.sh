#!/usr/bin/env bash
# Makes the launcher builds for trying its self-update against the stand-in site, from this project
# (nothing is downloaded):
#
#   OBDERA_SCRATCH=scratch/update bash stubs/launcher-release.sh VERSION
#
# publishes the launcher as it is into $OBDERA_SCRATCH/launcher (the one stubs/start.sh then runs), and
# at VERSION into $OBDERA_SCRATCH/site-data/launcher/linux-x64, with linux-x64.json naming it, which the
# site lists file by file in its manifests. Set "min_launcher" in site-data/channels/live.json to VERSION
# to make the update required.
set -euo pipefail
cd "$(dirname "$0")/.."
version="${1:?usage: OBDERA_SCRATCH=folder bash stubs/launcher-release.sh VERSION}"
scratch="${OBDERA_SCRATCH:?set OBDERA_SCRATCH to the scratch folder stubs/start.sh will use}"
mkdir -p "$scratch"
[ -d "$scratch/site-data" ] || cp -a stubs/site/sample "$scratch/site-data"

project=ObdeRaLauncher/ObdeRaLauncher.csproj
if [ ! -x "$scratch/launcher/ObdeRaLauncher" ]; then
    dotnet publish "$project" -c Release -o "$scratch/launcher"
fi
release="$scratch/site-data/launcher/linux-x64"
rm -rf "$release"
dotnet publish "$project" -c Release -p:Version="$version" -o "$release" \
    -p:IntermediateOutputPath="obj/release-$version/" -p:OutDir="obj/release-$version/bin/"
printf '{"version": "%s"}\n' "$version" >"$scratch/site-data/launcher/linux-x64.json"
echo "Launcher $version is offered by the site in $scratch/site-data; the running launcher is $scratch/launcher"
