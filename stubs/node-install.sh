#!/bin/bash
# STAND-IN for the node installer (the script at the node installer's address), run as
# root in a distro with NODE_NAME, NODE_ROLE, POOL_KEY and NODE_RUNTIME set: it writes
# the node's settings to ~/.stalls/node/node.conf and prints the node's password.
set -e
[ -n "$NODE_NAME" ] || { echo "NODE_NAME is not set"; exit 1; }
mkdir -p ~/.stalls/node
printf 'name=%s\nrole=%s\npool=%s\nruntime=%s\n' "$NODE_NAME" "$NODE_ROLE" "$POOL_KEY" "$NODE_RUNTIME" > ~/.stalls/node/node.conf
echo "Node $NODE_NAME ($NODE_ROLE) joined pool ${POOL_KEY:-new}"
echo "Password: $(od -An -N6 -tx1 /dev/urandom | tr -d ' \n')"
