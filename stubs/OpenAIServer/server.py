#!/usr/bin/env python3
"""
Stand-in for the OpenAI service, which cannot be reached here: a small HTTP server on 127.0.0.1
answering the two requests the OpenAI 1.11.0 client (OpenAI_API) sends for L/Chat.cs and
L/ImageGenerator.cs, with answers computed from each request:
  POST /{version}/chat/completions   the reply to the last user message: the value of an arithmetic
                                     expression, else the message with its word and character counts;
                                     when a system message asks for line numbers (BASIC CODE) a
                                     line-numbered BASIC program printing that reply. Cut to
                                     max_tokens words (finish_reason "length").
  POST /{version}/images/generations a PNG of the requested size ("256x256"), one band per prompt word
                                     in a colour taken from the word, as b64_json.
Point the client at it with ApiUrlFormat "http://127.0.0.1:PORT/{0}/{1}".
Usage: python3 server.py PORT
"""
import ast, base64, hashlib, json, operator, re, struct, sys, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OPERATORS = {ast.Add: operator.add, ast.Sub: operator.sub, ast.Mult: operator.mul, ast.Div: operator.truediv,
             ast.Mod: operator.mod, ast.Pow: operator.pow, ast.USub: operator.neg, ast.UAdd: operator.pos}


def evaluate(node):
    if isinstance(node, ast.Constant) and isinstance(node.value, (int, float)):
        return node.value
    if isinstance(node, ast.BinOp) and type(node.op) in OPERATORS:
        left, right = evaluate(node.left), evaluate(node.right)
        if isinstance(node.op, ast.Pow) and abs(right) > 100:
            raise ValueError("exponent too large")
        return OPERATORS[type(node.op)](left, right)
    if isinstance(node, ast.UnaryOp) and type(node.op) in OPERATORS:
        return OPERATORS[type(node.op)](evaluate(node.operand))
    raise ValueError("not arithmetic")


def text(message):
    content = message.get("content") or ""
    return content if isinstance(content, str) else " ".join(part.get("text", "") for part in content)


def reply(messages):
    user = [text(m) for m in messages if m.get("role") == "user"]
    said = user[-1].strip() if user else ""
    expression = re.sub(r"^\s*what\s+is\s+|[\s?=]+$", "", said, flags=re.I).replace("^", "**")
    try:
        if not re.fullmatch(r"[\d\s.+\-*/%()]+", expression):
            raise ValueError("not arithmetic")
        value = evaluate(ast.parse(expression, mode="eval").body)
        answer = str(int(value)) if float(value).is_integer() else repr(value)
    except (ValueError, SyntaxError, ZeroDivisionError, OverflowError) as error:
        answer = '"%s" has %d words and %d characters.' % (said, len(said.split()), len(said))
        if isinstance(error, ZeroDivisionError):
            answer = "%s divides by zero." % said
    if any("line numbers" in text(m) for m in messages if m.get("role") == "system"):
        answer = '10 REM %s\n20 PRINT "%s"\n30 END' % (said, answer.replace('"', "'"))
    return answer


def png(width, height, words):
    colours = [hashlib.md5(word.lower().encode()).digest()[:3] for word in words] or [b"\0\0\0"]
    # each row: filter byte 0, then the band's colour fading in from black across the width
    lines = {c: b"\0" + bytes(v * x // width for x in range(width) for v in c) for c in set(colours)}
    rows = b"".join(lines[colours[y * len(colours) // height]] for y in range(height))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        created = int(time.time())
        if self.path.endswith("/chat/completions"):
            messages = request.get("messages") or []
            words = reply(messages).split(" ")
            limit = request.get("max_tokens") or len(words)
            content = " ".join(words[:limit])
            prompt_tokens = sum(len(text(m).split()) for m in messages)
            self.answer(200, {"id": "chatcmpl-%d" % created, "object": "chat.completion", "created": created,
                              "model": request.get("model"),
                              "choices": [{"index": 0, "message": {"role": "assistant", "content": content},
                                           "finish_reason": "length" if limit < len(words) else "stop"}],
                              "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": min(limit, len(words)),
                                        "total_tokens": prompt_tokens + min(limit, len(words))}})
        elif self.path.endswith("/images/generations"):
            width, height = (int(n) for n in (request.get("size") or "1024x1024").split("x"))
            image = base64.b64encode(png(width, height, re.findall(r"\w+", request.get("prompt", "")))).decode()
            self.answer(200, {"created": created,
                              "data": [{"b64_json": image} for _ in range(request.get("n") or 1)]})
        else:
            self.answer(404, {"error": {"message": "Unknown path " + self.path, "type": "invalid_request_error"}})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
