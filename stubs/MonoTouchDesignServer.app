#!/bin/sh
# Stand-in for the design server (a renderer, not rebuilt here): it logs to standard error and
# answers each request line with an empty response, {}.
echo "Design server started for device $1" >&2
while read -r request; do
    echo "Design server got: $request" >&2
    echo '{}'
done
