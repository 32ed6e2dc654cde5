# Sourced by the README's commands and .ci/run: builds the user32.dll stand-in with the machine's
# gcc and puts the stand-ins of this folder where Mono finds them (PATH, LD_LIBRARY_PATH).
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/bin" && gcc -shared -fPIC -o "$stubs/bin/libuser32.so" "$stubs/user32.c" || return 1
export PATH="$stubs:$PATH" LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
