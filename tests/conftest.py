import json, os, subprocess, sys
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path.insert(0, os.path.join(ROOT, "app"))


class Engine:
    """app/service.py started as the shell starts it: one process, one JSON line in, one out."""

    def __init__(self, profile, user="DOMAINE\\admin", **env):
        e = dict(os.environ, RC360_PROFILE=str(profile), RC360_USER=user, RC360_DPAPI_DIR=str(profile) + "-dpapi")
        e.update(env)
        self.p = subprocess.Popen([sys.executable, os.path.join(ROOT, "app", "service.py")], cwd=ROOT, env=e,
                                  stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True, encoding="utf-8")

    def raw(self, action, payload=None):
        self.p.stdin.write(json.dumps({"action": action, "payload": payload}, ensure_ascii=False) + "\n")
        self.p.stdin.flush()
        return json.loads(self.p.stdout.readline())

    def __call__(self, action, payload=None):
        a = self.raw(action, payload)
        assert a["ok"], a.get("error")
        return a["result"]

    def refused(self, action, payload=None):
        a = self.raw(action, payload)
        assert not a["ok"], a
        return a["error"]

    def state(self):
        return self("state")

    def close(self):
        self.p.stdin.close()
        self.p.wait(10)


@pytest.fixture
def engine(tmp_path):
    opened = []

    def start(user="DOMAINE\\admin", profile=None, **env):
        opened.append(Engine(profile or tmp_path / "profile", user, **env))
        return opened[-1]
    e = start()
    e.start = start
    e.profile = tmp_path / "profile"
    yield e
    for x in opened:
        x.close()
