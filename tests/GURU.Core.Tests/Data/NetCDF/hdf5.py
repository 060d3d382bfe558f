# /usr/bin/python3 hdf5.py (Debian python3-h5py) writes hdf5.nc: plain HDF5 with chunks stored without deflate
# (filter mask set or not), big-endian data and attributes, fixed-length strings
import h5py, numpy as np, zlib
def raw(*v): return np.array(v, dtype="<i4").tobytes()
def shuffled(*v): return np.array(v, dtype="<i4").view(np.uint8).reshape(len(v), 4).T.tobytes()
with h5py.File("hdf5.nc", "w") as f:
    for name, n, shuffle, chunks in (
            ("plain", 12, False, [(zlib.compress(raw(1, 2, 3, 4)), 0), (raw(5, 6, 7, 8), 0xFFFFFFFF), (raw(9, 10, 11, 12), 0)]),
            ("shuffled", 8, True, [(zlib.compress(shuffled(1, 2, 3, 4)), 0), (raw(5, 6, 7, 8), 0xFFFFFFFF)]),
            ("unmasked", 4, True, [(raw(1, 2, 3, 4), 0)])):
        d = f.create_dataset(name, shape=(n,), chunks=(4,), dtype="<i4", compression="gzip", shuffle=shuffle)
        for i, (data, mask) in enumerate(chunks): d.id.write_direct_chunk((4 * i,), data, filter_mask=mask)
    be = f.create_dataset("be", data=np.array([1, -2, 300], dtype=">i2"))
    be.attrs.create("valid_range", np.array([-5, 299], dtype=">i2"))
    be.attrs.create("scale_factor", np.array([0.5], dtype=">f8"))
    f.create_dataset("fixed", data=np.array([b"ab", b"caf\xe9"], dtype="S5"))
