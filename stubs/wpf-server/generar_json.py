# Regenerates estructura_carpetas.json and archivos_con_peso.json from the cliente_wow/ tree
# (the folder manifest and the file list the WPF launcher's server publishes). Run: python3 generar_json.py
import json, os, datetime
base = os.path.join(os.path.dirname(os.path.abspath(__file__)), "cliente_wow")
fecha = datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S")

def legible(n):
    return f"{n} B" if n < 1024 else f"{n / 1024:.2f} KB"

def carpetas(rel, nivel):
    out = {}
    for d in sorted(os.listdir(os.path.join(base, rel))):
        r = f"{rel}/{d}" if rel else d
        if os.path.isdir(os.path.join(base, r)):
            out[d] = {"nivel": nivel, "nombre": d, "ruta_relativa": r, "subcarpetas": carpetas(r, nivel + 1) or []}
    return out

archivos, por_ext = [], {}
for root, dirs, files in sorted(os.walk(base)):
    for f in sorted(files):
        rel = os.path.relpath(os.path.join(root, f), base).replace(os.sep, "/")
        n, ext = os.path.getsize(os.path.join(root, f)), os.path.splitext(f)[1].lower()
        por_ext[ext] = por_ext.get(ext, 0) + 1
        archivos.append({"nombre": f, "directorio": os.path.dirname(rel), "ruta_relativa": rel, "tamano_bytes": n,
                         "tamano_kb": round(n / 1024, 2), "tamano_mb": round(n / 1048576, 2), "tamano_legible": legible(n), "extension": ext})
total = sum(a["tamano_bytes"] for a in archivos)
cabecera = {"fecha_escaneo": fecha, "directorio_base": "cliente_wow"}
with open(os.path.join(base, "..", "estructura_carpetas.json"), "w") as out:
    json.dump({**cabecera, "estructura": carpetas("", 0)}, out, indent=1)
with open(os.path.join(base, "..", "archivos_con_peso.json"), "w") as out:
    json.dump({**cabecera, "estadisticas": {"total_archivos": len(archivos), "tamano_total_bytes": total,
               "tamano_total_legible": legible(total), "archivos_por_extension": por_ext}, "archivos": archivos}, out, indent=1)
