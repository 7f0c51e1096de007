-- The schema of a measurement's database (version 1).
CREATE TABLE TileSet (
    Id TEXT PRIMARY KEY,
    XrayDetector TEXT,
    MacroMicronsPerPixel DOUBLE,
    MnFWHMKeV DOUBLE,
    BsePixelSpacingMicrons DOUBLE,
    BackgroundBseThreshold DOUBLE,
    BseDwellMicroseconds DOUBLE,
    EdsDwellMilliseconds DOUBLE,
    EdsTileSizeMicrons DOUBLE,
    BseTileSizeMicrons DOUBLE,
    TileSizePixels INTEGER,
    MicronWidth DOUBLE,
    MicronHeight DOUBLE,
    PixelsXrayed INTEGER,
    MeasurementMode INTEGER,
    AdditionalTags TEXT,
    Description TEXT,
    Sample TEXT,
    Survey TEXT,
    ElapsedAcquisitionTime DOUBLE,
    MeasurementStartTime TEXT,
    SizeFraction TEXT,
    Replicate TEXT);

CREATE TABLE TileSetIdLookup (
    ExternalId TEXT PRIMARY KEY,
    TileSetId TEXT NOT NULL);

CREATE TABLE SegmentationSettings (
    Id TEXT PRIMARY KEY,
    TileSetId TEXT NOT NULL,
    ParticleSplitterAlgorithm TEXT,
    GrainSegmentationAlgorithm TEXT,
    Settings TEXT);

CREATE TABLE StitchInformation (
    TileSetId TEXT PRIMARY KEY,
    ImageWidth INTEGER,
    ImageHeight INTEGER);

CREATE TABLE StitchTile (
    TileSetId TEXT NOT NULL,
    TileX INTEGER,
    TileY INTEGER,
    X INTEGER,
    Y INTEGER,
    Width INTEGER,
    Height INTEGER);

CREATE TABLE MeasuredPoint (
    Id INTEGER PRIMARY KEY,
    TileX INTEGER,
    TileY INTEGER,
    PixelX INTEGER,
    PixelY INTEGER,
    XrayIndex INTEGER,
    LiveTime DOUBLE,
    RealTime DOUBLE);

CREATE TABLE QuantifiedElement (
    MeasuredPointId INTEGER NOT NULL,
    AtomicNumber INTEGER,
    Concentration DOUBLE);

-- Filled by the classification and particulation that follow an import
CREATE TABLE ElementalClassification (
    MeasuredPointId INTEGER NOT NULL,
    MineralId INTEGER);

CREATE TABLE ElementHistogram (
    AtomicNumber INTEGER,
    Bin INTEGER,
    Count INTEGER);

CREATE TABLE MeasuredPointSpatialLookup (
    MeasuredPointId INTEGER NOT NULL,
    ParticleId INTEGER);
