#!/usr/bin/env python3
"""A stand-in for the bundled local model runtime (CLMRuntime), for development and tests.

The real runtime is not in this repository. This server answers the three calls ResumeUploadModel
makes, on loopback only:
  GET  /health        {"status": "ok"}
  POST /tokenize      {prompt} -> {"tokens": [...]}: the prompt split into words and punctuation,
                      each numbered by a CRC-32 of its lower-cased text.
  POST /v1/systemone  {clm_runs: {name: {type: "choice", question, choices: {id: label}}}}
                      -> {"answers": {name: {"choice": id, "probabilities": {id: p}}}}.
The choice rule: a candidate weighs 1 + 9 x (the number of its label's words that name a résumé:
resume, résumé, cv, curriculum, vitae); "unsupported" weighs 1. The probabilities are the weights
divided by their sum, and the choice is the most probable id ("unsupported" on a tie).

Run:  python3 stubs/clm/clm_stub.py [--port 8700]
then set CLM_URL and CLM_ENCODER_URL to the address it prints (both calls go to this server).
"""
import argparse
import json
import re
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RESUME_WORDS = {"resume", "résumé", "cv", "curriculum", "vitae"}


def words(text):
    return re.findall(r"\w+", text.lower())


def tokenize(prompt):
    return [zlib.crc32(piece.lower().encode("utf-8")) % 32000 for piece in re.findall(r"\w+|[^\w\s]", prompt)]


def choose(choices):
    weights = {}
    for key, label in choices.items():
        overlap = sum(1 for word in words(str(label)) if word in RESUME_WORDS)
        weights[key] = 1.0 if key == "unsupported" else 1.0 + 9.0 * overlap
    total = sum(weights.values())
    probabilities = {key: weight / total for key, weight in weights.items()}
    best = max(probabilities.values())
    leaders = [key for key, p in probabilities.items() if p == best]
    choice = "unsupported" if len(leaders) > 1 and "unsupported" in choices else leaders[0]
    return {"choice": choice, "probabilities": probabilities}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/health":
            self.reply(200, {"status": "ok"})
        else:
            self.reply(404, {"error": "not found"})

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        # .NET sends JSON content in chunks: hex size line, data, CRLF, until a zero size.
        data = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        try:
            request = json.loads(self.body() or b"{}")
        except json.JSONDecodeError:
            return self.reply(400, {"error": "the body is not JSON"})
        if self.path == "/tokenize":
            return self.reply(200, {"tokens": tokenize(str(request.get("prompt", "")))})
        if self.path == "/v1/systemone":
            answers = {}
            for name, run in (request.get("clm_runs") or {}).items():
                if run.get("type") != "choice" or not isinstance(run.get("choices"), dict) or not run["choices"]:
                    return self.reply(400, {"error": f"run {name} is not a choice with choices"})
                answers[name] = choose(run["choices"])
            return self.reply(200, {"answers": answers})
        self.reply(404, {"error": "not found"})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0, help="loopback port (0 picks a free one)")
    port = parser.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"CLM stand-in on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
