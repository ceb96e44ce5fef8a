#!/usr/bin/env bash
# Stand-in for the FFmpeg component's download server, which can't be had here: serves
# ffmpeg.exe (the managed launcher in stubs/FfmpegLauncher, which passes its arguments on to this
# machine's ffmpeg) on 127.0.0.1 only, and writes its address and SHA-256 into the built
# program's config. Usage: bash stubs/serve-ffmpeg.sh [port] [program folder]
set -euo pipefail
cd "$(dirname "$0")/.."
port=${1:-8765}
program=${2:-src/bin/Debug/net48}
served=$(mktemp -d)
dotnet build stubs/FfmpegLauncher -o "$served/build" >/dev/null
cp "$served/build/FfmpegLauncher.exe" "$served/ffmpeg.exe"
sha=$(sha256sum "$served/ffmpeg.exe" | cut -d' ' -f1)
sed -i -e "s|key=\"FfmpegDownloadUrl\" value=\"[^\"]*\"|key=\"FfmpegDownloadUrl\" value=\"http://127.0.0.1:$port/ffmpeg.exe\"|" \
    -e "s|key=\"FfmpegSha256\" value=\"[^\"]*\"|key=\"FfmpegSha256\" value=\"$sha\"|" "$program/ImageCompressorUI.exe.config"
echo "serving http://127.0.0.1:$port/ffmpeg.exe (SHA-256 $sha) for $program"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$served"
