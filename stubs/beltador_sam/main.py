# STAND-IN for the SAM sidecar modules/beltador_sam/main.py (outside this repository). It answers
# the only call the server makes to it, GET /api/v1/is_running on BELTADOR_SAM_PORT, through the
# Mask DINO stand-in beside it. No model runs here. Python 3 standard library only.
import importlib.util
import os

spec = importlib.util.spec_from_file_location("maskdino", os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "beltador_maskdino", "main.py"))
maskdino = importlib.util.module_from_spec(spec)
spec.loader.exec_module(maskdino)

if __name__ == "__main__":
    maskdino.serve("BELTADOR_SAM_PORT", "8054")
