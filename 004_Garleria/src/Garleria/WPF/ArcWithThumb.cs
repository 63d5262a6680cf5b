/*
 * Draws a ring-shaped progress indicator in WPF. It has a background ring, a solid or dashed
 * progress arc, an optional radial shine, an optional inner fill, an optional moving highlight,
 * and a round thumb with fitted text at the arc's start. Nearly every dependency property routes
 * changes through UpdateArc, which drops cached geometry or the shine brush as needed and
 * invalidates the visual. OnRender then works out the gap the thumb cuts into the arc, shifts the
 * progress angles by half that gap and draws each layer in turn. GetArcGeometry and PointAtAngle
 * map angles onto an ellipse inset by half the bar thickness. Pens are cached per instance and
 * resynced on each get, while the 360 highlight brushes are built once and shared by all
 * instances.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Brabevik.Logging;
using Garleria.WPF.Util;

namespace Garleria.WPF
{
	public class ArcWithThumb : Shape
	{
		/// <summary>
		/// Set once Loaded fires; until then the full ring, progress and highlight geometries are
		/// rebuilt on every use instead of being reused.
		/// </summary>
		private bool _isLoaded;

		/// <summary>
		/// Pens are created lazily by their getters and then reused; the brush setters and the
		/// BarThickness setter also write straight into any that already exist.
		/// </summary>
		private Pen _backgroundPen;
		private Pen _progressPen;
		private Pen _shinePen;
		private Pen _innerFillPen;

		/// <summary>
		/// Per-instance pens over the shared static highlight brushes: slots 0–359 are clockwise
		/// and 360–719 counterclockwise, one per whole degree.
		/// </summary>
		private Pen[] _animationPens;
		private double _animationPensThickness;
		
		private Pen _thumbStrokePen;
		
		/// <summary>
		/// The thumb outline keeps this width whatever BarThickness is.
		/// </summary>
		private const int THUMB_STROKE_THICKNESS = 2;
		/// <summary>
		/// Just short of 360 so the full ring's start and end points differ; an arc whose end point
		/// equals its start point draws nothing.
		/// </summary>
		public const double END_ANGLE = 359.999;

		/// <summary>
		/// Full-ring geometry returned by DefiningGeometry; UpdateArc clears it when size,
		/// thickness, rotation or direction change.
		/// </summary>
		private Geometry _fullArc;

		/// <summary>
		/// Shifted progress angles from the last OnRender; the next render compares against them to
		/// decide whether the solid progress geometry must be rebuilt.
		/// </summary>
		private double _previousProgressBarStartAngleThumbAdjusted = 0;
		private double _previousProgressBarEndAngleThumbAdjusted = 0;
		private Geometry _currentProgressBarGeometry;

		private Geometry _animationGeometry;
		/// <summary>
		/// Direction the highlight geometry was last drawn with; a different Direction forces that
		/// geometry to be rebuilt.
		/// </summary>
		private SweepDirection _previousAnimationDirection = SweepDirection.Counterclockwise;
		
		/// <summary>
		/// OriginShineDegrees last applied to the shine brush; UpdateArc resets it to 0 when the
		/// shine colour or strength changes.
		/// </summary>
		private double _previousShineRotationDegrees = 0;
		private CachedBrush _shineBrush;
		
		private Typeface _thumbTypeFaceUnsafe = new Typeface(System.Drawing.SystemFonts.DefaultFont.FontFamily.Name);
		/// <summary>
		/// Rebuilt from the system default font family name whenever the backing field is null.
		/// </summary>
		private Typeface ThumbTypeFace { get { return _thumbTypeFaceUnsafe ?? (_thumbTypeFaceUnsafe = new Typeface(System.Drawing.SystemFonts.DefaultFont.FontFamily.Name)); } }

		public Brush BackgroundBrush
		{
			get { return (Brush) GetValue(BackgroundBrushProperty); }
			set
			{
				// Updates an existing pen at once; values set through a binding or style skip this
				// setter, and BackgroundPen's getter picks them up instead.
				if (_backgroundPen != null) _backgroundPen.Brush = value;
				SetValue(BackgroundBrushProperty, value);
			}
		}
		public Pen BackgroundPen		// only used internally. Do not set. Set BackgroundBrush instead
		{
			// Brush and thickness are reapplied on every get, so the cached pen always matches the
			// current property values.
			get
			{
				if (_backgroundPen == null)
				{
					_backgroundPen = new Pen(BackgroundBrush, BarThickness);
				}
				_backgroundPen.Brush = BackgroundBrush;
				_backgroundPen.Thickness = BarThickness;

				return _backgroundPen;
			}
		}

		public Brush ProgressBrush
		{
			get { return (Brush) GetValue(ProgressBrushProperty); }
			set
			{
				if (_progressPen != null) _progressPen.Brush = value;
				SetValue(ProgressBrushProperty, value);
			}
		}
		public Pen ProgressPen		// only used internally. Do not set. Set ProgressBrush instead
		{
			// Same lazy, resync-on-get pattern as BackgroundPen, used for the progress arc whether
			// solid or dashed.
			get
			{
				if (_progressPen == null)
				{
					_progressPen = new Pen(ProgressBrush, BarThickness);
				}
				_progressPen.Brush = ProgressBrush;
				_progressPen.Thickness = BarThickness;

				return _progressPen;
			}
		}

		public Pen ShinePen
		{
			// The brush comes from GetShineBrush, so each get also reapplies any change in shine
			// rotation; the thumb's shine overlay uses this same brush.
			get
			{
				var brush = GetShineBrush();
				if (_shinePen == null)
				{
					_shinePen = new Pen(brush, BarThickness);
					return _shinePen;
				}
				_shinePen.Brush = brush;
				_shinePen.Thickness = BarThickness;
				return _shinePen;

			}
		}

		public Pen InnerFillPen
		{
			// Strokes the part of the ring past the progress end, and only when both InnerFill and
			// HasShine are set.
			get
			{
				if (_innerFillPen == null)
				{
					_innerFillPen = new Pen(InnerFill, BarThickness);
				}
				_innerFillPen.Brush = InnerFill;
				_innerFillPen.Thickness = BarThickness;
				return _innerFillPen;
			}
		}

		/// <summary>
		/// Runs once per instance. The pens share brushes from the static cache, so only their
		/// thickness is per instance. AnimationPen and the BarThickness setter both call this
		/// before touching the array.
		/// </summary>
		private void PopulateAnimationPens()
		{
			if (_animationPens != null) return;

			_animationPens = new Pen[720];
			for (int i = 0; i < 360; i++)
			{
				_animationPens[i] = new Pen(GetAnimationBrush(i, SweepDirection.Clockwise), BarThickness);
			}
			for (int i = 360; i < 720; i++)
			{
				// i%360 maps slot 360 back to brush angle 0; GetAnimationBrush then mirrors that
				// angle for the counterclockwise set.
				_animationPens[i] = new Pen(GetAnimationBrush(i%360, SweepDirection.Counterclockwise), BarThickness);
			}
		}
		public Pen AnimationPen
		{
			get
			{
				PopulateAnimationPens();
				
				// Adds the same half-gap offset as the progress bar, so the highlight lines up
				// with the shifted start. Index = (int)(AnimationAngle + gap/2) % 360, plus 360 for
				// counterclockwise; for example, AnimationAngle 350 with a 20 degree gap gives 0.
				int animationAngleIndex = (int)(AnimationAngle + AngleExcludedPercentage / 2) % 360;
				// For a non-negative AnimationAngle the index falls in 0–359; counterclockwise
				// moves it into the second half of the array.
				if (Direction == SweepDirection.Counterclockwise)
				{
					animationAngleIndex += 360;
				}
				// Reapplied here because a BarThickness that arrives through a binding never
				// reaches the setter's pen loop.
				_animationPens[animationAngleIndex].Thickness = BarThickness;
				return _animationPens[animationAngleIndex];
			
			
			}
		}

		public Pen ThumbStrokePen
		{
			// Only the brush is resynced; the thickness stays at THUMB_STROKE_THICKNESS.
			get
			{
				if (_thumbStrokePen == null)
				{
					_thumbStrokePen = new Pen(ThumbStrokeBrush, THUMB_STROKE_THICKNESS);
					return _thumbStrokePen;
				}
				_thumbStrokePen.Brush = ThumbStrokeBrush;
				return _thumbStrokePen;
			}
		}

		public Brush ThumbBackgroundBrush
		{
			get { return (Brush)GetValue(ThumbBackgroundBrushProperty); }
			set { SetValue(ThumbBackgroundBrushProperty, value); }
		}
		public Brush ThumbStrokeBrush
		{
			get { return (Brush)GetValue(ThumbStrokeBrushProperty); }
			set { SetValue(ThumbStrokeBrushProperty, value); }
		}

		public double StartAngle						// == 0-360. Rotation where arc starts
		{
			get { return (double)GetValue(StartAngleProperty); }
			set
			{
				if (value == (double)GetValue(StartAngleProperty)) return;
				SetValue(StartAngleProperty, value);
			}
		}
		public double EndAngle							// == 0-360. Rotation where arc finishes
		{
			get { return (double)GetValue(EndAngleProperty); }
			set
			{
				if (value == (double)GetValue(EndAngleProperty)) return;
				SetValue(EndAngleProperty, value);
			}
		}
		public SweepDirection Direction		// == Clockwise/Counterclockwise. Direction of sweep. CW is direction of animationAngle
		{
			get { return (SweepDirection)GetValue(DirectionProperty); }
			set { SetValue(DirectionProperty, value); }
		}
	
		public double OriginRotationDegrees		// == 0-360. Rotation of the arc, i.e. Rotate of 90 degrees would turn the top of the circle to the right
		{
			get { return (double)GetValue(OriginRotationDegreesProperty); }
			set
			{
				if (value == (double)GetValue(OriginRotationDegreesProperty)) return;
				SetValue(OriginRotationDegreesProperty, value);
			}
		}

		public double OriginShineDegrees
		{
			get { return (double)GetValue(OriginShineDegreesProperty); }
			set
			{
				if (value == (double)GetValue(OriginShineDegreesProperty)) return;
				SetValue(OriginShineDegreesProperty, value);
			}
		}

		public string ThumbText
		{
			get { return (string)GetValue(ThumbTextProperty); }
			set
			{
				if (value == (string)GetValue(ThumbTextProperty)) return;
				SetValue(ThumbTextProperty, value);
			}
		}
		public bool HasThumb
		{
			get { return (bool)GetValue(HasThumbProperty); }
			set
			{
				if (value == (bool)GetValue(HasThumbProperty)) return;
				SetValue(HasThumbProperty, value);
			}
		}
		public double ThumbTextSize
		{
			get { return (double)GetValue(ThumbTextSizeProperty); }
			set
			{
				if (value == (double)GetValue(ThumbTextSizeProperty)) return;
				SetValue(ThumbTextSizeProperty, value);
			}
		}
		public Brush ThumbTextBrush
		{
			get { return (Brush)GetValue(ThumbTextBrushProperty); }
			set { SetValue(ThumbTextBrushProperty, value); }
		}

		public double ArcHeight		// Height of arc's bounding box
		{
			get { return (double)GetValue(ArcHeightProperty); }
			set
			{
				if (value == (double)GetValue(ArcHeightProperty)) return;
				SetValue(ArcHeightProperty, value);
			}
		}
		public double ArcWidth		// Width of arc's bounding box
		{
			get { return (double)GetValue(ArcWidthProperty); }
			set
			{
				if (value == (double)GetValue(ArcWidthProperty)) return;
				SetValue(ArcWidthProperty, value);
			}
		}
		/// <summary>
		/// Despite its name, OnRender stores an angle in degrees here. It is twice the angle that a
		/// chord as long as the thumb radius subtends at the centre. The private setter leaves
		/// OnRender as its only writer.
		/// </summary>
		public double AngleExcludedPercentage		// Gap that the thumb causes, i.e. a percentage of the arc where it will not be rendered
		{
			get { return (double)GetValue(AngleExcludedPercentageProperty); }
			private set
			{
				if (value == (double)GetValue(AngleExcludedPercentageProperty)) return;
				SetValue(AngleExcludedPercentageProperty, value);
			}
		}

		public bool HasShine				// if true will apply a shine over the whole arc, including thumb
		{
			get { return (bool)GetValue(HasShineProperty); }
			set
			{
				if (value == (bool)GetValue(HasShineProperty)) return;
				SetValue(HasShineProperty, value);
			}
		}
		public Color ShineColour			// Colour of shine gradient
		{
			get { return (Color)GetValue(ShineColourProperty); }
			set {SetValue(ShineColourProperty, value);}
		}
		public byte ShineStrength			// Strength of highlight at the centre of the shine gradient
		{
			get { return (byte)GetValue(ShineStrengthProperty); }
			set
			{
				if (value == (byte)GetValue(ShineStrengthProperty)) return;
				SetValue(ShineStrengthProperty, value);
			}
		}

		public bool IsDashedProgressBar
		{
			get { return (bool)GetValue(IsDashedProgressBarProperty); }
			set {
				if (value == (bool)GetValue(IsDashedProgressBarProperty)) return; 
				SetValue(IsDashedProgressBarProperty, value);
			}
		}
		public int DashedSegmentCount
		{
			get { return (int)GetValue(DashedSegmentCountProperty); }
			set
			{
				if (value == (int)GetValue(DashedSegmentCountProperty)) return;
				SetValue(DashedSegmentCountProperty, value);
			}
		}
		public Brush InnerFill
		{
			get { return (Brush) GetValue(InnerFillProperty); }
			set
			{
				if (_innerFillPen != null) _innerFillPen.Brush = value;
				SetValue(InnerFillProperty, value);
			}
		}
		public double BarThickness
		{
			get { return (double) GetValue(BarThicknessProperty); }
			set
			{
				if (_progressPen != null) _progressPen.Thickness = value;
				if (_backgroundPen != null) _backgroundPen.Thickness = value;
				if (_shinePen != null) _shinePen.Thickness = value;
				if (_innerFillPen != null) _innerFillPen.Thickness = value;
				// Builds the animation pens first if needed, so the loop below always has an array
				// to walk.
				PopulateAnimationPens();

				foreach (var pen in _animationPens)
				{
					pen.Thickness = value;
				}

				// Pens were already updated above. Setting through a binding or style bypasses
				// this setter; the pen getters then take the new thickness.
				if (value == (double) GetValue(BarThicknessProperty)) return;
				SetValue(BarThicknessProperty, value);
			}
		}

		/// <summary>
		/// Changing this only makes AnimationPen select a different cached pen; the highlight
		/// geometry is not rebuilt.
		/// </summary>
		public double AnimationAngle
		{
			get { return (double)GetValue(AnimationAngleProperty); }
			set
			{
				if (value == (double)GetValue(AnimationAngleProperty)) return;
				SetValue(AnimationAngleProperty, value);
			}
		}
		public bool IsAnimating
		{
			get { return (bool) GetValue(IsAnimatingProperty);}
			set { SetValue(IsAnimatingProperty, value); }
		}
		
		/// <summary>
		/// When null, or when it is not smaller than one segment's angle, DrawDashedBar splits each
		/// segment into half dash and half gap.
		/// </summary>
		public int? DashedSeparationGapAngle
		{
			get { return (int?)GetValue(DashedSeparationGapAngleProperty); }
			set { SetValue(DashedSeparationGapAngleProperty, value); }
		}

		// Dependency Properties

		public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("ArcWithThumb", "BackgroundBrush"), UpdateArc));

		/// <summary>
		/// Default brushes are looked up by key once, when the class is initialised, and every
		/// instance shares them as defaults.
		/// </summary>
		public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register("ProgressBrush", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("ArcWithThumb", "ProgressBrush"), UpdateArc));

		public static readonly DependencyProperty ThumbBackgroundBrushProperty = DependencyProperty.Register("ThumbBackgroundBrush", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("ArcWithThumb", "ThumbBackgroundBrush"), UpdateArc));
		public static readonly DependencyProperty ThumbStrokeBrushProperty = DependencyProperty.Register("ThumbStrokeBrush", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("ArcWithThumb", "ThumbStrokeBrush"), UpdateArc));
		public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register("StartAngle", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(0.0, UpdateArc));
		public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register("EndAngle", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(90.0, UpdateArc));
		public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(SweepDirection), typeof(ArcWithThumb), new UIPropertyMetadata(SweepDirection.Clockwise, UpdateArc));

		/// <summary>
		/// Default 270 puts angle 0 at the top of the ellipse for a clockwise sweep, as traced in
		/// PointAtAngle.
		/// </summary>
		public static readonly DependencyProperty OriginRotationDegreesProperty = DependencyProperty.Register("OriginRotationDegrees", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(270.0, UpdateArc));
		public static readonly DependencyProperty OriginShineDegreesProperty = DependencyProperty.Register("OriginShineDegrees", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(270.0, UpdateArc));

		public static readonly DependencyProperty ThumbTextProperty = DependencyProperty.Register("ThumbText", typeof(string), typeof(ArcWithThumb), new UIPropertyMetadata(string.Empty, UpdateArc));
		public static readonly DependencyProperty HasThumbProperty = DependencyProperty.Register("HasThumb", typeof(bool), typeof(ArcWithThumb), new UIPropertyMetadata(true, UpdateArc));
		public static readonly DependencyProperty ThumbTextSizeProperty = DependencyProperty.Register("ThumbTextSize", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(12.0, UpdateArc));
		public static readonly DependencyProperty ThumbTextBrushProperty = DependencyProperty.Register("ThumbTextBrush", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("ArcWithThumb", "ThumbTextBrush"), UpdateArc));


		public static readonly DependencyProperty ArcHeightProperty = DependencyProperty.Register("ArcHeight", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(100.0, UpdateArc));
		public static readonly DependencyProperty ArcWidthProperty = DependencyProperty.Register("ArcWidth", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(100.0, UpdateArc));
		/// <summary>
		/// No change callback, so setting it from inside OnRender does not invalidate the visual
		/// again.
		/// </summary>
		public static readonly DependencyProperty AngleExcludedPercentageProperty = DependencyProperty.Register("AngleExcludedPercentage", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(0.0));

		public static readonly DependencyProperty HasShineProperty = DependencyProperty.Register("HasShine", typeof(bool), typeof(ArcWithThumb), new UIPropertyMetadata(true, UpdateArc));
		public static readonly DependencyProperty ShineColourProperty = DependencyProperty.Register("ShineColour", typeof(Color), typeof(ArcWithThumb), new UIPropertyMetadata(Colors.White, UpdateArc));
		/// <summary>
		/// (byte)(256 * 0.47) truncates 120.32 to an alpha of 120 out of 255.
		/// </summary>
		public static readonly DependencyProperty ShineStrengthProperty = DependencyProperty.Register("ShineStrength", typeof(byte), typeof(ArcWithThumb), new UIPropertyMetadata((byte)(256 * 0.47), UpdateArc));


		public static readonly DependencyProperty IsDashedProgressBarProperty = DependencyProperty.Register("IsDashedProgressBar", typeof(bool), typeof(ArcWithThumb), new UIPropertyMetadata(false, UpdateArc));
		/// <summary>
		/// 24 segments gives 15 degrees per piece in DrawDashedBar.
		/// </summary>
		public static readonly DependencyProperty DashedSegmentCountProperty = DependencyProperty.Register("DashedSegmentCount", typeof(int), typeof(ArcWithThumb), new UIPropertyMetadata(24, UpdateArc));
		public static readonly DependencyProperty InnerFillProperty = DependencyProperty.Register("InnerFill", typeof(Brush), typeof(ArcWithThumb), new UIPropertyMetadata(null, UpdateArc));

		public static readonly DependencyProperty BarThicknessProperty = DependencyProperty.Register("BarThickness", typeof(double), typeof(ArcWithThumb), new UIPropertyMetadata(14.0, UpdateArc));

		public static readonly DependencyProperty AnimationAngleProperty = DependencyProperty.Register("AnimationAngle", typeof(double), typeof(ArcWithThumb), new PropertyMetadata(0.0, UpdateArc));
		/// <summary>
		/// Both animation properties share UpdateArc, so each step of AnimationAngle redraws the
		/// highlight.
		/// </summary>
		public static readonly DependencyProperty IsAnimatingProperty = DependencyProperty.Register("IsAnimating", typeof(bool), typeof(ArcWithThumb), new PropertyMetadata(false, UpdateArc));
		public static readonly DependencyProperty DashedSeparationGapAngleProperty = DependencyProperty.Register("DashedSeparationGapAngle", typeof(int?), typeof(ArcWithThumb), new UIPropertyMetadata(null, UpdateArc));



		/// <summary>
		/// A zero-width pen with no brush, so the inner-fill ellipse is painted without an outline.
		/// </summary>
		private Pen _nullPen = new Pen(null, 0);


		public ArcWithThumb()
		{
			// All bar strokes use this class's own pens in OnRender; the inherited stroke
			// thickness is zeroed so it adds no width of its own.
			StrokeThickness = 0; 

			// Marks the point after which the cached geometries are kept between renders.
			Loaded += (sender, args) =>
				{
					_isLoaded = true;
				};
		}

		

		/// <summary>
		/// Change callback for nearly every dependency property of this class. Shape-related
		/// changes drop all three cached geometries, and shine colour or strength changes drop the
		/// shine brush. Every change ends in a redraw.
		/// </summary>
		protected static void UpdateArc(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var arc = (ArcWithThumb) d;
			// The cached geometries and shine brush are built again for the new shape or shine.
			if (e.Property == ArcWidthProperty || e.Property == ArcHeightProperty || e.Property == BarThicknessProperty
				|| e.Property == OriginRotationDegreesProperty || e.Property == DirectionProperty)
			{
				arc._fullArc = null;
				arc._currentProgressBarGeometry = null;
				arc._animationGeometry = null;
				// The full-ring geometry, and so the shape's measured size, changes with these
				// properties.
				arc.InvalidateMeasure();
			}
			if (e.Property == ShineColourProperty || e.Property == ShineStrengthProperty)
			{
				// A fresh holder makes GetShineBrush rebuild the gradient. Resetting the stored
				// rotation lets the next call reapply OriginShineDegrees to the new brush for any
				// non-zero angle.
				arc._shineBrush = new CachedBrush();
				arc._previousShineRotationDegrees = 0;
			}
			arc.InvalidateVisual();
		}

		protected override Geometry DefiningGeometry
		{
			get
			{
				// Until Loaded fires, the full-ring geometry is rebuilt on every access, because
				// ArcWidth, ArcHeight and BarThickness may still be changing from their initial
				// values. After loading, it is kept until UpdateArc clears it for a new shape.
				if (_fullArc == null || !_isLoaded)
				{
					_fullArc = GetArcGeometry(0, END_ANGLE);
				}
				return _fullArc;
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// The actual radius of the thumb
			double thumbRadius = BarThickness * 1.25;

			// Find the angle to exclude due to the thumb, but only if the thumb is to be included
			if (HasThumb && ArcHeight != 0)
			{
				// By the law of cosines, acos((2r² − t²)/2r²) is the angle a chord of length t
				// subtends at radius r. l is that angle times ArcHeight, and 180·l/(rπ) turns it
				// into twice that angle in degrees. For ArcHeight 100 and t 17.5: r 50, a 5000,
				// acos(0.93875) ≈ 0.352 rad, l ≈ 35.2, giving about 40.3.
				var r = ArcHeight / 2;
				var a = 2 * Math.Pow(r, 2);
				var	l = ArcHeight * Math.Acos((a - Math.Pow(thumbRadius, 2)) / a);
				AngleExcludedPercentage = 180 * l / (r * Math.PI);
			}
			else
			{
				AngleExcludedPercentage = 0;
			}

			// Offset the progress bar so that it does not overlap the thumb
			var progressBarStartAngleThumbAdjusted = StartAngle + AngleExcludedPercentage / 2;
			// With a gap of about 40.3, StartAngle 0 and EndAngle 90 become about 20.15 and
			// 110.15, which moves the arc clear of the thumb drawn at angle 0.
			var progressBarEndAngleThumbAdjusted = EndAngle + AngleExcludedPercentage / 2;

			
			
			// Draw background
			DrawSolidBar(drawingContext, BackgroundPen, DefiningGeometry);
			
			// Draw progress bar
			if (IsDashedProgressBar)
			{
				// Dashed pieces are built fresh on every render; only the solid bar's geometry is
				// cached.
				DrawDashedBar(drawingContext, progressBarStartAngleThumbAdjusted, progressBarEndAngleThumbAdjusted, true, ProgressPen);
			}
			else
			{
				// The solid bar geometry is rebuilt only when the shifted angles change, before
				// loading, or when UpdateArc clears it for a new width, height, thickness, rotation
				// or direction.
				if (progressBarStartAngleThumbAdjusted != _previousProgressBarStartAngleThumbAdjusted
					|| progressBarEndAngleThumbAdjusted != _previousProgressBarEndAngleThumbAdjusted
					|| _currentProgressBarGeometry == null
					|| !_isLoaded)
				{
					_currentProgressBarGeometry = GetArcGeometry(progressBarStartAngleThumbAdjusted, progressBarEndAngleThumbAdjusted);
				}
				DrawSolidBar(drawingContext, ProgressPen, _currentProgressBarGeometry);
			}

			// Later layers cover earlier ones: shine over the whole ring, then inner fill, then
			// the moving highlight, with the thumb on top.
			DrawShineInBar(drawingContext);
			DrawInnerFill(drawingContext, progressBarStartAngleThumbAdjusted, progressBarEndAngleThumbAdjusted);
			DrawAnimationGeometry(drawingContext, progressBarStartAngleThumbAdjusted, progressBarEndAngleThumbAdjusted);
			DrawThumb(drawingContext, thumbRadius);

			// Stored after drawing so the next render can tell whether the shifted angles moved.
			_previousProgressBarStartAngleThumbAdjusted = progressBarStartAngleThumbAdjusted;
			_previousProgressBarEndAngleThumbAdjusted = progressBarEndAngleThumbAdjusted;

		}

		/// <summary>
		/// Splits the circle into DashedSegmentCount pieces of dash plus gap, and draws those that
		/// start before endAngle. isEven true draws the dashes; false draws the gaps between them.
		/// A count of zero draws nothing.
		/// </summary>
		private void DrawDashedBar(DrawingContext drawingContext, double startAngle, double endAngle, bool isEven, Pen barPen)
		{
			double angleWidth = 0;
			double angleGap = 0;
			double pieceAngle = 360.0 / DashedSegmentCount;

			if (DashedSeparationGapAngle != null)
			{
				// For example, 24 segments (15 degrees each) with a gap of 5 gives 10-degree
				// dashes. A gap of 15 or more falls back to 7.5 and 7.5.
				if (pieceAngle - DashedSeparationGapAngle.Value > 0)
				{
					angleWidth = pieceAngle - DashedSeparationGapAngle.Value;
					angleGap = DashedSeparationGapAngle.Value;
				}
				else
				{
					angleWidth = pieceAngle / 2.0;
					angleGap = angleWidth;
				}
			}
			else
			{
				angleWidth = pieceAngle / 2.0;
				angleGap = angleWidth;
			}
			

			for (int i = 0; i < DashedSegmentCount; i++)
			{
				// With a width of 7.5 and a gap of 7.5, even pieces span start+15i to
				// start+15i+7.5 and odd pieces span start+15i+7.5 to start+15i+15. The two sets
				// tile the ring without overlap.
				var pieceStartAngle = startAngle + ((i + (isEven ? 0 : 1)) * angleWidth + i * angleGap);
				var pieceEndAngle = startAngle + ((i + 1) * angleWidth + (i + (isEven ? 0 : 1)) * angleGap);

				// Pieces wholly past the end stop the loop, and the last piece is clipped to the
				// end angle.
				if (pieceStartAngle >= endAngle) break;
				if (pieceEndAngle > endAngle) pieceEndAngle = endAngle;

				drawingContext.DrawGeometry(null, barPen, GetArcGeometry(pieceStartAngle, pieceEndAngle));
			}
		}
		private void DrawSolidBar(DrawingContext drawingContext, Pen pen, Geometry arcGeometry)
		{
			drawingContext.DrawGeometry(null, pen, arcGeometry);
		}
		private void DrawShineInBar(DrawingContext drawingContext)
		{
			// Draw shine
			if (!HasShine) return;
			// Stroked over the whole ring, not only the progress part.
			drawingContext.DrawGeometry(null, ShinePen, DefiningGeometry);
		}
		private void DrawInnerFill(DrawingContext drawingContext, double startAngle, double endAngle)
		{
			if(InnerFill == null) return;
			
			// The radii reach the bar's inner edge: with ArcWidth 100 and BarThickness 14, the
			// stroke is centred at 43 and spans 36 to 50, and the fill radius is 36.
			drawingContext.DrawEllipse(InnerFill, _nullPen, GetCenterPoint(), ((ArcWidth / 2) - BarThickness), ((ArcHeight / 2) - BarThickness));

			if (!HasShine) return;

			// Paints the gaps between dash positions in the progress range with the background
			// pen. It then strokes and fills the rest of the ring, from the progress end onward,
			// with InnerFill, drawing over the shine there.
			DrawDashedBar(drawingContext, startAngle, endAngle, false, BackgroundPen);
			drawingContext.DrawGeometry(InnerFill, InnerFillPen, GetArcGeometry(endAngle, END_ANGLE));
		}
		private void DrawAnimationGeometry(DrawingContext drawingContext, double progressStartAngle, double progressEndAngle)
		{
			if (!IsAnimating) return;
			// The geometry is a full ring traced in Direction. It is rebuilt when the direction
			// changes, before loading, or after UpdateArc clears it.
			if (_animationGeometry == null || _previousAnimationDirection != Direction || !_isLoaded)
			{
				_animationGeometry = GetArcGeometry(0, END_ANGLE,  Direction);
			}

			// The pen for the current AnimationAngle carries the matching brush, so only the pen
			// changes as the angle moves.
			drawingContext.DrawGeometry(null, AnimationPen, _animationGeometry);
			_previousAnimationDirection = Direction;
		}
		private void DrawThumb(DrawingContext drawingContext, double thumbRadius)
		{
			// Draw thumb
			if (!HasThumb) return;
			// The thumb sits at the unshifted smaller angle, which is the centre of the gap that
			// OnRender leaves in the progress arc.
			Point thumbCenter = PointAtAngle(Math.Min(StartAngle, EndAngle), Direction);
			drawingContext.DrawEllipse(ThumbBackgroundBrush, ThumbStrokePen, thumbCenter, thumbRadius, thumbRadius);
			if (HasShine)
			{
				var shineBrush = GetShineBrush();
				drawingContext.DrawEllipse(shineBrush, null, thumbCenter, thumbRadius, thumbRadius);
			}

			try
			{
				FormattedText formattedText = new FormattedText(ThumbText ?? string.Empty, CultureInfo.CurrentCulture, CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight, ThumbTypeFace, ThumbTextSize, ThumbTextBrush);

				double fontSize = ThumbTextSize;
				bool staticFont = false;
				// The text must fit inside the thumb's diameter less 2; for a thumb radius of 17.5
				// that is 33.
				double desiredThumbTextWidth = thumbRadius * 2 - 2;

				// Shrinks the font one unit at a time until the text fits. If it would drop below
				// 1, the original size is restored and the loop stops with the text overflowing.
				while (formattedText.Width > desiredThumbTextWidth)
				{
					fontSize--;
					if (fontSize < 1)
					{
						fontSize = ThumbTextSize;
						staticFont = true;
					}
					formattedText.SetFontSize(fontSize);

					if (staticFont) break;
				}
				
				thumbCenter.Offset(-formattedText.Width / 2, -formattedText.Height / 2); // Centers text over thumbCenter
				drawingContext.DrawText(formattedText, thumbCenter);
			}
			catch (Exception e)
			{
				Log.Exception(LoggingLevel.ERROR, "ArcWithThumb", e);	
			}
		}

		/// <summary>
		/// Builds the gradient once per CachedBrush, fully transparent at its edge. It then moves
		/// the gradient centre toward OriginShineDegrees whenever that angle changes. KeyVal holds
		/// the rounded radians last applied.
		/// </summary>
		private RadialGradientBrush GetShineBrush()
		{
			if (_shineBrush.Brush == null)
			{
				// The gradient colours and strength are fixed when the brush is built. UpdateArc
				// clears it when ShineColour or ShineStrength changes.
				_shineBrush.Brush = new RadialGradientBrush
				{
					GradientStops = new GradientStopCollection(2)
					{
						new GradientStop(Color.FromArgb(ShineStrength, ShineColour.R, ShineColour.G, ShineColour.B), 0),
						new GradientStop(Color.FromArgb(0x00, ShineColour.R, ShineColour.G, ShineColour.B), 1)
					},
					Center = new Point(0.5, 0.5)
				};
			}
			// Rounded to reduce accuracy issues with the number of floating values caused by interpolation on the shine
			if (_previousShineRotationDegrees != OriginShineDegrees)
			{
				// For example, 270 degrees rounds to 4.71 radians, which moves the centre to about
				// (0.5, 0), the top edge of the relative box.
				double originShineRadians = Math.Round((OriginShineDegrees * (Math.PI / 180)), 2);
				// This early return leaves the stored degrees unchanged, so later calls repeat the
				// comparison until a different rounded value arrives.
				if (_shineBrush.KeyVal == originShineRadians) // Check if radians has changed
				{
					// Value hasn't changed - this is not a new value
					return _shineBrush.Brush;
				}
				
				// Rotating in the WPF framework was causing the brush re-draw the same spot too many times, sometimes moving up
				// and sometimes down (in an edge case), this causes a flashing and I wasn't able to work out why this was happening
				// so I updated it to use absolutes which forces the brush to re-draw at the same angle consistently (without flashing).
				_shineBrush.Brush.RelativeTransform = new TranslateTransform
				{
					X = 0.5 * Math.Cos(originShineRadians),
					Y = 0.5 * Math.Sin(originShineRadians),
				};

				_shineBrush.KeyVal = originShineRadians;
			}

			_previousShineRotationDegrees = OriginShineDegrees;
			return _shineBrush.Brush;
		}

		// Returns the geometry representing the arc from StartAngle to EndAngle
		private Geometry GetArcGeometry()
		{
			return GetArcGeometry(StartAngle, EndAngle);
		}
		private Geometry GetArcGeometry(double startAngle, double endAngle)
		{
			return GetArcGeometry(startAngle, endAngle, Direction);
		}
		/// <summary>
		/// Builds a frozen, unfilled, open single-arc figure from the smaller angle to the larger
		/// one. The sweep direction is passed through to ArcTo.
		/// </summary>
		private Geometry GetArcGeometry(double startAngle, double endAngle, SweepDirection direction)
		{
			// Get start and end points
			var startPoint = PointAtAngle(Math.Min(startAngle, endAngle), direction);
			var endPoint = PointAtAngle(Math.Max(startAngle, endAngle), direction);
			// The radii are inset by half the bar thickness, so a stroke of BarThickness stays
			// within ArcWidth by ArcHeight. They are clamped at 0 when the bar is thicker than the
			// box.
			var arcSize = new Size(Math.Max(0, (ArcWidth - BarThickness) / 2), Math.Max(0, (ArcHeight - BarThickness) / 2));
			const double rotationAngle = 0;
			// The full ring, 0 to 359.999, needs the large-arc flag; a 20.15-to-110.15 progress
			// arc does not.
			bool isLargeArc = Math.Abs(endAngle - startAngle) > 180;
			var streamGeometry = new StreamGeometry();
			using (StreamGeometryContext ctx = streamGeometry.Open())
			{
				ctx.BeginFigure(startPoint, false, false);
				ctx.ArcTo(endPoint, arcSize, rotationAngle, isLargeArc, direction, true, false);
			}
			// Frozen so the cached copies can be reused across renders without change tracking.
			if (streamGeometry.CanFreeze) streamGeometry.Freeze();
			return streamGeometry;
		}

		/// <summary>
		/// Maps an angle onto the inset ellipse after adding OriginRotationDegrees. The vertical
		/// component is mirrored when Direction is counterclockwise. With a 100×100 box, thickness
		/// 14 and rotation 270, angle 0 maps to (50, 7) and angle 90 to (93, 50) for a clockwise
		/// sweep.
		/// </summary>
		private Point PointAtAngle(double angle, SweepDirection sweep)
		{
			var radialAngle = (angle + OriginRotationDegrees) * (Math.PI / 180);
			Point center = GetCenterPoint();
			var x = (((ArcWidth - BarThickness) / 2) * Math.Cos(radialAngle));
			var y = (((ArcHeight - BarThickness) / 2) * Math.Sin(radialAngle));
			return new Point
			       	{
			       		X = x + center.X,
			       		Y = Direction == SweepDirection.Clockwise ? center.Y + y : center.Y - y 
			       	};
		}

		private Point GetCenterPoint()
		{
			return new Point(ArcWidth / 2, ArcHeight / 2);
		}

		/// <summary>
		/// Static, so all instances share one set of 360 highlight brushes, built on first use.
		/// </summary>
		private static Brush[] _animationBrushes;
		private static void PopulateAnimationBrushCache()
		{
			if (_animationBrushes != null) return;

			_animationBrushes = new Brush[360];

			for (int i = 0; i < 360; i++)
			{
				// White glow that is opaque at the centre and fully transparent from 0.4 of the
				// radius outwards.
				_animationBrushes[i] = new RadialGradientBrush
				{
					GradientOrigin = new Point(0.5, 0.5),
					Center = new Point(0.5, 0.5),
					RadiusX = 1,
					RadiusY = 1,
					GradientStops = new GradientStopCollection(2)
					{
						new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1),
						new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.4),
						new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0)
					}
				};

				// Shifts the glow's centre half the box toward angle i, so each brush highlights a
				// different spot on the ring.
				var radialAngle = i * (Math.PI / 180);
				_animationBrushes[i].RelativeTransform = new TranslateTransform
				{
					X = 0.5 * Math.Cos(radialAngle),
					Y = 0.5 * Math.Sin(radialAngle)
				};
			}
		}

		
		private Brush GetAnimationBrush(double angle, SweepDirection direction)
		{
			PopulateAnimationBrushCache();
			// Counterclockwise angles are mirrored: 10 becomes 349.999, and truncation then gives
			// index 349.
			angle = direction == SweepDirection.Clockwise ? angle : END_ANGLE - angle;
			int cachedBrushIndex = (int)angle;
			cachedBrushIndex = cachedBrushIndex % 360;
			// Keeps the index from going negative when a counterclockwise angle exceeds END_ANGLE.
			cachedBrushIndex = Math.Max(0, cachedBrushIndex);
			return _animationBrushes[cachedBrushIndex];
		}
	}
}
