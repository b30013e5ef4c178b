#!/usr/bin/env bash
# Starts the servers that the tests and examples use, on loopback:
#   RabbitMQ (AMQP on 5672, its web-stomp WebSocket on NORVALIN_STOMP_WS_PORT, default 15674),
#   websockify relaying ws://127.0.0.1:NORVALIN_AMQP_WS_PORT (default 15673) to AMQP 5672,
#   the stand-in STOMP gateway of stubs/ on NORVALIN_GATEWAY_PORT (default 61614).
set -e
AMQP_WS_PORT=${NORVALIN_AMQP_WS_PORT:-15673}
STOMP_WS_PORT=${NORVALIN_STOMP_WS_PORT:-15674}

if ! rabbitmqctl -q status >/dev/null 2>&1; then
  rabbitmq-plugins enable --offline rabbitmq_web_stomp >/dev/null
  export RABBITMQ_NODE_IP_ADDRESS=127.0.0.1
  export RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-rabbitmq_web_stomp tcp_config [{ip,{127,0,0,1}},{port,$STOMP_WS_PORT}]"
  rabbitmq-server -detached
  for i in $(seq 60); do rabbitmqctl -q await_startup --timeout 120 >/dev/null 2>&1 && break; sleep 1; done
  rabbitmqctl -q await_startup --timeout 10
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/$AMQP_WS_PORT) 2>/dev/null; then
  websockify --daemon 127.0.0.1:$AMQP_WS_PORT 127.0.0.1:5672 >/dev/null 2>&1
fi
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$AMQP_WS_PORT) 2>/dev/null && break; sleep 0.2; done

# The stand-in STOMP gateway for part 003 (stubs/StompGateway), on NORVALIN_GATEWAY_PORT.
GATEWAY_PORT=${NORVALIN_GATEWAY_PORT:-61614}
if ! (exec 3<>/dev/tcp/127.0.0.1/$GATEWAY_PORT) 2>/dev/null; then
  dotnet build "$(dirname "$0")/stubs/StompGateway" -nologo -v q -o "$(dirname "$0")/stubs/StompGateway/bin/run" >/dev/null
  nohup dotnet "$(dirname "$0")/stubs/StompGateway/bin/run/StompGateway.dll" >/dev/null 2>&1 &
fi
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$GATEWAY_PORT) 2>/dev/null && break; sleep 0.2; done
echo "servers up: amqp ws://127.0.0.1:$AMQP_WS_PORT, web-stomp ws://127.0.0.1:$STOMP_WS_PORT/ws, gateway ws://127.0.0.1:$GATEWAY_PORT/"
