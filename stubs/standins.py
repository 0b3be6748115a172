#!/usr/bin/env python3
"""Stand-ins for the outside servers of the upload path, on 127.0.0.1 only.

- moto_server stands in for AWS Kinesis (stream in us-west-2) and Cognito Identity (identity pool
  allowing unauthenticated identities, in us-east-1, the region AwsKinesisClient asks for it in;
  moto serves an unsigned GetId from the region its pool id starts with).
- A small HTTP server stands in for the API gateway: PUT /streams/<stream>/record and
  PUT /secured/streams/<stream>/record (the latter refuses a request without an Authorization
  header) with the JSON body {"Data": base64, "PartitionKey": ...} put the record into moto's stream
  and answer 200 {"SequenceNumber", "ShardId"} with an x-amzn-RequestId header.

The stream (name = transfer.cloudDestinationTarget of the configuration, default
"touchpoint-analytics") and the identity pool are created, and the values that depend on them are
written into the data-folder configuration.json (made from Commons/configuration.json if absent):
transfer.cloudDestinationTarget, transfer.kinesisOpenURL, transfer.kinesisSecuredURL and
transfer.cognitoIdentityPool (masked as CryptoUtils.DecryptWithXor reads it).

Usage:
  python3 stubs/standins.py -- CMD ARGS...
      runs CMD with AWS_ENDPOINT_URL=http://127.0.0.1:<moto port>, AWS_REGION=us-west-2 and
      MONO_IOMAP=all, stops the stand-ins afterwards and exits with CMD's exit code.
  python3 stubs/standins.py --serve
      prints one JSON line {"endpoint", "gateway", "stream", "identityPool"} and serves until
      SIGTERM/SIGINT or end of stdin (stdin from /dev/null is not watched).

Reading the records back (while serving), with E the "endpoint" printed:
  import boto3
  k = boto3.client("kinesis", endpoint_url=E, region_name="us-west-2",
                   aws_access_key_id="testing", aws_secret_access_key="testing")
  for shard in k.list_shards(StreamName=STREAM)["Shards"]:
      it = k.get_shard_iterator(StreamName=STREAM, ShardId=shard["ShardId"],
                                ShardIteratorType="TRIM_HORIZON")["ShardIterator"]
      print([r["Data"] for r in k.get_records(ShardIterator=it)["Records"]])
"""
import base64
import json
import os
import re
import shutil
import signal
import socket
import stat
import subprocess
import sys
import threading
import time
import urllib.request
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import boto3
from botocore.exceptions import ClientError

KINESIS_REGION = "us-west-2"
COGNITO_REGION = "us-east-1"
DATA_CONFIG = "/usr/share/IXVEVO/IXVEVO Touchpoint Analytics Client/configuration.json"
DEFAULT_CONFIG = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "Commons", "configuration.json")
XOR_KEY = b"IXVEVO.TouchpointAnalyticsClient.Commons.Security.CryptoUtils"
DUMMY = {"aws_access_key_id": "testing", "aws_secret_access_key": "testing"}


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def start_moto():
    port = free_port()
    proc = subprocess.Popen(["moto_server", "-H", "127.0.0.1", "-p", str(port)],
                            stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    url = "http://127.0.0.1:%d" % port
    deadline = time.time() + 60
    while True:
        try:
            urllib.request.urlopen(url + "/moto-api/", timeout=2).close()
            return proc, url
        except OSError:
            if proc.poll() is not None or time.time() > deadline:
                proc.kill()
                raise SystemExit("moto_server did not start on " + url)
            time.sleep(0.2)


def client(service, endpoint, region):
    return boto3.client(service, endpoint_url=endpoint, region_name=region, **DUMMY)


def gateway(kinesis):
    class Handler(BaseHTTPRequestHandler):
        def do_PUT(self):
            match = re.fullmatch(r"/(secured/)?streams/([^/]+)/record", self.path)
            if not match:
                return self.answer(404, {"message": "Not Found"})
            if match.group(1) and not self.headers.get("Authorization"):
                return self.answer(401, {"message": "Unauthorized"})
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
                data = base64.b64decode(body["Data"], validate=True)
                key = body["PartitionKey"]
            except (ValueError, KeyError, TypeError):
                return self.answer(400, {"message": "Could not parse request body"})
            try:
                put = kinesis.put_record(StreamName=match.group(2), Data=data, PartitionKey=key)
            except ClientError as e:
                return self.answer(e.response["ResponseMetadata"]["HTTPStatusCode"],
                                   {"__type": e.response["Error"]["Code"], "message": e.response["Error"]["Message"]})
            self.answer(200, {"SequenceNumber": put["SequenceNumber"], "ShardId": put["ShardId"]})

        def answer(self, status, body):
            payload = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(payload)))
            self.send_header("x-amzn-RequestId", str(uuid.uuid4()))
            self.end_headers()
            self.wfile.write(payload)

        def log_message(self, *args):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server, "http://127.0.0.1:%d" % server.server_address[1]


def xor_mask(text):
    data = text.encode("utf-8")
    return base64.b64encode(bytes(b ^ XOR_KEY[i % len(XOR_KEY)] for i, b in enumerate(data))).decode("ascii")


def read_config():
    if not os.path.exists(DATA_CONFIG):
        os.makedirs(os.path.dirname(DATA_CONFIG), exist_ok=True)
        shutil.copyfile(DEFAULT_CONFIG, DATA_CONFIG)
    with open(DATA_CONFIG, encoding="utf-8-sig") as f:
        return json.load(f)


def set_up():
    """Starts moto and the gateway, creates the stream and the pool, writes the configuration."""
    config = read_config()
    transfer = config.setdefault("transfer", {})
    stream = transfer.get("cloudDestinationTarget") or "touchpoint-analytics"
    moto, endpoint = start_moto()
    try:
        kinesis = client("kinesis", endpoint, KINESIS_REGION)
        kinesis.create_stream(StreamName=stream, ShardCount=1)
        kinesis.get_waiter("stream_exists").wait(StreamName=stream, WaiterConfig={"Delay": 1})
        pool = client("cognito-identity", endpoint, COGNITO_REGION).create_identity_pool(
            IdentityPoolName="touchpoint_analytics", AllowUnauthenticatedIdentities=True)["IdentityPoolId"]
        server, gateway_url = gateway(kinesis)
    except BaseException:
        moto.kill()
        raise
    transfer.update({
        "cloudDestinationTarget": stream,
        "kinesisOpenURL": "%s/streams/%s/record" % (gateway_url, stream),
        "kinesisSecuredURL": "%s/secured/streams/%s/record" % (gateway_url, stream),
        "cognitoIdentityPool": xor_mask(pool),
    })
    with open(DATA_CONFIG, "w", encoding="utf-8") as f:
        json.dump(config, f, indent=2)
    return moto, server, {"endpoint": endpoint, "gateway": gateway_url, "stream": stream, "identityPool": pool}


def stop(proc):
    if proc.poll() is None:
        proc.terminate()
        try:
            proc.wait(10)
        except subprocess.TimeoutExpired:
            proc.kill()
            proc.wait()


def main(argv):
    if argv[:1] != ["--serve"] and (argv[:1] != ["--"] or len(argv) < 2):
        raise SystemExit("usage: standins.py --serve | standins.py -- CMD ARGS...")
    caught = []

    def on_signal(signum, frame):
        caught.append(signum)
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)
    moto, server, info = set_up()
    command = None
    try:
        if argv[0] == "--serve":
            print(json.dumps(info), flush=True)
            mode = os.fstat(0).st_mode
            if stat.S_ISCHR(mode) and not os.isatty(0):
                signal.pause()
            sys.stdin.read()
            return 0
        env = dict(os.environ, AWS_ENDPOINT_URL=info["endpoint"], AWS_REGION=KINESIS_REGION, MONO_IOMAP="all")
        command = subprocess.Popen(argv[1:], env=env)
        code = command.wait()
        return code if code >= 0 else 128 - code
    except KeyboardInterrupt:
        return 0 if command is None else 128 + caught[-1]
    finally:
        signal.signal(signal.SIGTERM, signal.SIG_IGN)
        signal.signal(signal.SIGINT, signal.SIG_IGN)
        if command is not None:
            stop(command)
        server.shutdown()
        stop(moto)


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
